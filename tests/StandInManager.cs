/*
 * Runs the VoiceVoxEngineManager executable beside the test binaries for the lifetime of one test.
 * Construction blocks until the process prints its first line, which it writes once its HTTP
 * listener has started, and disposal ends the process.
 */
using System.Diagnostics;
using Xunit;

// スタンドインのマネージャーとエンジンは名前付きパイプ・ポート・プロセス名を共有するため、テストを並行させません。
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VoiceVoxLibrary.Tests
{
    /// <summary>テストの間、VoiceVoxEngineManager のスタンドインを起動しておきます。</summary>
    /// <remarks>
    /// 作成日 : 2026/12/11
    /// </remarks>
    public sealed class StandInManager : IDisposable
    {
        /// <summary>スタンドインのプロセスです。標準出力に受け取ったコマンドを書きます。</summary>
        public Process Process { get; } = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "VoiceVoxEngineManager"))
        {
            RedirectStandardOutput = true
        });

        /// <summary>スタンドインが待ち受けを始めた行を読むまで待ちます。</summary>
        public StandInManager() => Process.StandardOutput.ReadLine();

        /// <summary>まだ動いていれば終了させます。</summary>
        public void Dispose()
        {
            if (!Process.HasExited) Process.Kill();
            // Waiting for exit keeps the next test from starting a second process on the same pipe
            // and port.
            Process.WaitForExit();
            Process.Dispose();
        }
    }
}
