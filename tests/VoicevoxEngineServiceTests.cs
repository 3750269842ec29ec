using VoiceVoxLibrary;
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

            Assert.False(service.IsEngineManagerRunning());
            Assert.Empty(await service.GetSpeakersAsync());
        }
    }
}
