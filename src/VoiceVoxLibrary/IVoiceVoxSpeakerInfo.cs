/*
 * Contract for one speaker entry: its name, UUID and list of styles.
 */
using System.Collections.Generic;

namespace VoiceVoxLibrary
{
    public interface IVoiceVoxSpeakerInfo
    {
        string name { get; set; }
        string speaker_uuid { get; set; }
        List<VoiceVoxSpeakerStyle> styles { get; set; }
    }
}
