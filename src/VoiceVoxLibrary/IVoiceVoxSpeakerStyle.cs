/*
 * Contract for one speaker style: a numeric id and a display name.
 */
namespace VoiceVoxLibrary
{
    public interface IVoiceVoxSpeakerStyle
    {
        int id { get; set; }
        string name { get; set; }
    }
}
