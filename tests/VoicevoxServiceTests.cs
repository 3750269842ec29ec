using NAudio.Wave;
using Xunit;

namespace VoiceVoxLibrary.Tests
{
    /// <summary>VoicevoxService を呼出し元と同じように、スタンドインのエンジンに対して使うテストです。</summary>
    /// <remarks>
    /// 作成日 : 2026/12/11
    /// </remarks>
    public class VoicevoxServiceTests
    {
        [Fact]
        public async Task PlayAsync_PlaysUntilPlaybackCompleted()
        {
            using var manager = new StandInManager();
            using var service = new VoicevoxService();
            var completed = new TaskCompletionSource();
            service.PlaybackCompleted += () => completed.TrySetResult();

            await service.PlayAsync("テスト", 3);

            Assert.Equal(PlaybackState.Playing, service.PlaybackState);
            await completed.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal(PlaybackState.Stopped, service.PlaybackState);
        }

        [Fact]
        public async Task Stop_EndsPlayback()
        {
            using var manager = new StandInManager();
            using var service = new VoicevoxService();

            await service.PlayAsync("これは停止されるまで話し続ける長い文章です", 3);
            service.Stop();

            Assert.Equal(PlaybackState.Stopped, service.PlaybackState);
        }

        [Fact]
        public async Task PlayAsync_WithAStyleTheEngineLacks_ThrowsAndPlaysNothing()
        {
            using var manager = new StandInManager();
            using var service = new VoicevoxService();

            await Assert.ThrowsAnyAsync<Exception>(() => service.PlayAsync("テスト", 99));
            Assert.Equal(PlaybackState.Stopped, service.PlaybackState);
        }
    }
}
