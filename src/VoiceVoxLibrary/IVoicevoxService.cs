/*
 * Contract for speaking text aloud, stopping playback, and reporting playback state and
 * completion.
 */
using NAudio.Wave;
using System;

namespace VoiceVoxLibrary
{
    public interface IVoicevoxService
    {
        Task PlayAsync(string text, int speaker);
        PlaybackState PlaybackState { get; }
        void Stop();
        event Action PlaybackCompleted;
    }
}
