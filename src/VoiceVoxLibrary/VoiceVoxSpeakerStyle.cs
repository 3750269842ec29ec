/*
 * One speaker style from the speakers JSON; the empty-string default keeps name non-null.
 */
namespace VoiceVoxLibrary
{
    public class VoiceVoxSpeakerStyle : IVoiceVoxSpeakerStyle
    {
        public int id { get; set; }
        public string name { get; set; } = "";
    }
}
