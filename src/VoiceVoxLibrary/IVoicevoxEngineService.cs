/*
 * Contract for the local speech engine manager. It covers starting and releasing the manager,
 * listing speakers, checking whether the manager is running, and looking up install state, path
 * and version by product code.
 */
using System;
using System.Collections.Generic;

namespace VoiceVoxLibrary
{
    public interface IVoicevoxEngineService : IDisposable
    {
        Task InitializeAsync();
        Task ReleaseAsync();
        Task<List<IVoiceVoxSpeakerInfo>> GetSpeakersAsync();
        bool IsInstalled(string productCd);
        string GetInstallPath(string productCd);
        string GetInstalledVersion(string productCd);
        string GetInstalledVersion();
        bool IsEngineManagerRunning();
    }
}
