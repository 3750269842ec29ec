/*
 * Turns text into speech through the local engine's HTTP API and plays the returned WAV with
 * NAudio. PlayAsync posts the text to audio_query, sends the resulting JSON to synthesis, then
 * hands the WAV bytes to a new WaveOutEvent. Stop and Dispose tear that output down. At most one
 * output exists at a time; it is held in _output, which every member shares.
 */
using log4net;
using NAudio.Wave;
using System.Text;
using Unity;

namespace VoiceVoxLibrary
{
	/// <summary>音声を合成して再生するサービスです。</summary>
	/// <remarks>
    /// 作成日 : 2026/05/15
	/// </remarks>
	public class VoicevoxService : IVoicevoxService, IDisposable
	{
		/// <summary>ログ出力用の文脈です。</summary>
		/// <remarks>
        /// 作成日 : 2026/05/15
		/// </remarks>
		[Dependency]
		public ILog Log { get; set; }

		/// <summary>HttpClient インスタンスです。</summary>
		/// <remarks>
        /// 作成日 : 2026/05/15
		/// </remarks>
		private readonly HttpClient _http = new HttpClient {
				BaseAddress = new Uri("http://127.0.0.1:50021/")
			};


		/// <summary>再生完了時に発生するイベントです。</summary>
		/// <remarks>
        /// 作成日 : 2026/05/15
		/// </remarks>
		public event Action PlaybackCompleted;

		/// <summary>指定されたテキストを音声合成し再生する</summary>
		/// <param name="text">合成するテキスト</param>
		/// <param name="speaker">話者 ID</param>
		/// <remarks>
        /// 作成日 : 2026/05/15
		/// </remarks>
		public async Task PlayAsync(string text, int speaker)
		{
            Log?.Info($"PlayAsync started.");

            // The text goes into the query string, so it is percent-encoded; for example a space
            // becomes %20 and & becomes %26, so it cannot split the parameters.
            var escaped = Uri.EscapeDataString(text);
            var queryRes = await _http.PostAsync(
                $"audio_query?text={escaped}&speaker={speaker}", null);

            // The audio query JSON is forwarded unchanged as the synthesis request body, with the
            // same speaker number.
            var json = await queryRes.Content.ReadAsStringAsync();

            var synthRes = await _http.PostAsync(
                $"synthesis?speaker={speaker}",
                new StringContent(json, Encoding.UTF8, "application/json"));

            var wav = await synthRes.Content.ReadAsByteArrayAsync();

            var ms = new MemoryStream(wav);
            var reader = new WaveFileReader(ms);

            // Any earlier output is stopped and disposed first, so a new PlayAsync cuts off speech
            // that is still playing instead of overlapping it.
            Stop();
            _output = new WaveOutEvent();
            _output.Init(reader);
            // Removing the handler before adding it keeps it attached exactly once on this output.
            _output.PlaybackStopped -= OnPlaybackStopped;
            _output.PlaybackStopped += OnPlaybackStopped;
            // Play returns at once, so PlayAsync completes when playback starts; the end is
            // reported later through PlaybackStopped.
            _output.Play();
		}

		/// <summary>再生停止時の処理です。</summary>
		/// <param name="sender">呼出し元オブジェクト</param>
		/// <param name="e">再生停止時の引数</param>
		/// <remarks>
        /// 作成日 : 2026/05/15
		/// </remarks>
		private void OnPlaybackStopped(object sender, StoppedEventArgs e)
		{
            Log?.Info($"OnPlaybackStopped.");

            // Every stop notification is forwarded as PlaybackCompleted; e is not examined.
            PlaybackCompleted?.Invoke();
		}

		/// <summary>再生を停止する</summary>
		/// <remarks>
        /// 作成日 : 2026/05/15
		/// </remarks>
		public void Stop()
		{
            Log?.Info($"Stop.");

			// Repeated calls do nothing after the first, because _output is cleared to null.
			if (_output != null)
			{
				_output.Stop();
				_output.Dispose();
				_output = null;
			}
		}

		/// <summary>現在の再生状態を取得する</summary>
		/// <returns>再生状態</returns>
		/// <remarks>
        /// 作成日 : 2026/05/15
		/// </remarks>
		public PlaybackState PlaybackState
		{
			// Reports Stopped when there is no output yet or after Stop has cleared it.
			get	{ return _output?.PlaybackState ?? PlaybackState.Stopped; }
		}

		/// <summary>このクラスが使っている資源を開放する</summary>
		/// <remarks>
        /// 作成日 : 2026/05/15
		/// </remarks>
		public void Dispose()
		{
            Log?.Info($"Dispose.");

			Stop();
			GC.SuppressFinalize(this);
		}

		/// <summary>音声再生に使用する出力インスタンス</summary>
		/// <remarks>
        /// 作成日 : 2026/05/15
		/// </remarks>
		private WaveOutEvent _output;
	}
}
