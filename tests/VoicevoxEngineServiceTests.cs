/*
 * Exercises VoicevoxEngineService both against the process that StandInManager starts and with no
 * such process running. The tests cover the pipe handshake, the speaker list fetched over HTTP,
 * and the installation queries, which are keyed to the product code stored in the library's
 * resources.
 */
using System.Resources;
using Xunit;

namespace VoiceVoxLibrary.Tests
{
    /// <summary>VoicevoxEngineService を呼出し元と同じように使うテストです。</summary>
    /// <remarks>
    /// 作成日 : 2026/12/11
    /// </remarks>
    public class VoicevoxEngineServiceTests
    {
        [Fact]
        public async Task GetSpeakersAsync_IsEmptyWhileNoManagerRuns()
        {
            var service = new VoicevoxEngineService();

            // With nothing listening, the service reports no manager and gives an empty list
            // rather than an error.
            Assert.False(service.IsEngineManagerRunning());
            Assert.Empty(await service.GetSpeakersAsync());
        }

        [Fact]
        public async Task InitializeAsync_SendsUseOnce_ReleaseAsync_SendsReleaseAndManagerExits()
        {
            using var manager = new StandInManager();
            var service = new VoicevoxEngineService();

            await service.InitializeAsync();
            await service.InitializeAsync();
            Assert.True(service.IsEngineManagerRunning());
            await service.ReleaseAsync();

            // WaitForExit returns false after five seconds, and the process only leaves its loop
            // when a RELEASE brings the user count back to 0.
            Assert.True(manager.Process.WaitForExit(5000));
            Assert.False(service.IsEngineManagerRunning());
            // ReadToEnd can finish because the process has exited. Exactly these two "command ->
            // answer" lines prove that the second InitializeAsync sent no further USE.
            Assert.Equal(new[] { "USE -> OK 1", "RELEASE -> OK 0" },
                         manager.Process.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries));
        }

        [Fact]
        public async Task GetSpeakersAsync_ReturnsTheSpeakersTheCsvEnablesWithTheirStyles()
        {
            using var manager = new StandInManager();

            var speakers = await new VoicevoxEngineService().GetSpeakersAsync();

            Assert.Equal(new[] { "四国めたん", "ずんだもん", "春日部つむぎ" }, speakers.Select(s => s.name));
            // This checks order as well as content, so the service must keep the engine's order
            // for both speakers and styles.
            Assert.Equal(new[] { 3, 1, 7, 5 }, speakers[1].styles.Select(s => s.id));
        }

        [Fact]
        public void InstallationQueries_AnswerForTheResourcesProductOnly()
        {
            var service = new VoicevoxEngineService();
            // The product code is read by name from the library's own resources, so the test
            // follows whatever code they hold.
            string productCode = new ResourceManager("VoiceVoxLibrary.Properties.Resources", typeof(VoicevoxEngineService).Assembly)
                                     .GetString("VoiceVoxEngineManager_ProductCode");
            // Any code other than the resource one is expected to be reported as not installed and
            // without a version.
            string otherCode = "{00000000-0000-0000-0000-000000000000}";

            Assert.True(service.IsInstalled(productCode));
            Assert.Equal("1.2.3", service.GetInstalledVersion(productCode));
            // The parameterless overload is expected to answer for the resource product code.
            Assert.Equal("1.2.3", service.GetInstalledVersion());
            Assert.False(service.IsInstalled(otherCode));
            Assert.Null(service.GetInstalledVersion(otherCode));
            // A null install path is expected even though the same product counts as installed.
            Assert.Null(service.GetInstallPath(productCode));
        }
    }
}
