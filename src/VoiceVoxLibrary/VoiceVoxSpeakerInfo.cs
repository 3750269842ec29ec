/*
 * Speaker entry deserialized from the engine's speakers JSON, so property names must match its
 * keys exactly.
 */
using System.Collections.Generic;

namespace VoiceVoxLibrary
{
    public class VoiceVoxSpeakerInfo : IVoiceVoxSpeakerInfo
    {
        public string name { get; set; } = "";
        public string speaker_uuid { get; set; } = "";
        public List<VoiceVoxSpeakerStyle> styles { get; set; } = new();
    }
}
