/*
 * Plays speech through VoicevoxService against the engine that StandInManager starts, and checks
 * NAudio's PlaybackState. The tests expect playback to be running when PlayAsync returns and
 * stopped after PlaybackCompleted or Stop. They also expect a second PlayAsync to cut short the
 * first one, and an unknown style to throw without starting any playback.
 */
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

            // PlayAsync is expected to return once playback has started, not once it has ended.
            Assert.Equal(PlaybackState.Playing, service.PlaybackState);
            // WaitAsync throws TimeoutException after ten seconds, so a missing completion fails
            // the test instead of hanging it.
            await completed.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal(PlaybackState.Stopped, service.PlaybackState);
        }

        [Fact]
        public async Task Stop_EndsPlayback()
        {
            using var manager = new StandInManager();
            using var service = new VoicevoxService();

            // At 0.15 s per character, these 21 characters last about 3.15 s, so playback is still
            // running when Stop is called.
            await service.PlayAsync("これは停止されるまで話し続ける長い文章です", 3);
            service.Stop();

            Assert.Equal(PlaybackState.Stopped, service.PlaybackState);
        }

        [Fact]
        public async Task PlayAsync_WhilePlaying_StopsTheEarlierAudio()
        {
            using var manager = new StandInManager();
            using var service = new VoicevoxService();
            int completions = 0;
            var bothCompleted = new TaskCompletionSource();
            // Interlocked keeps the count exact if the two raises overlap on different threads,
            // and the earlier, interrupted playback must raise PlaybackCompleted as well.
            service.PlaybackCompleted += () => { if (Interlocked.Increment(ref completions) == 2) bothCompleted.TrySetResult(); };

            await service.PlayAsync("これは次の再生が始まると止められるはずの、とても長い長い文章です", 3);
            // At 0.15 s per character, "テスト" lasts 0.45 s and the earlier 32-character text lasts
            // 4.8 s, so a 3 s limit tells the two outcomes apart.
            await service.PlayAsync("テスト", 3);

            // 前の音声 (約5秒) が止められていれば、両方の再生完了が短い音声の長さのうちに届きます。
            await bothCompleted.Task.WaitAsync(TimeSpan.FromSeconds(3));
        }

        [Fact]
        public async Task PlayAsync_WithAStyleTheEngineLacks_ThrowsAndPlaysNothing()
        {
            using var manager = new StandInManager();
            using var service = new VoicevoxService();

            // ThrowsAnyAsync accepts any exception type, so the test does not fix which one the
            // service raises for the engine's 422 answer.
            await Assert.ThrowsAnyAsync<Exception>(() => service.PlayAsync("テスト", 99));
            Assert.Equal(PlaybackState.Stopped, service.PlaybackState);
        }
    }
}
