/*
 * Finds, starts and talks to a separately installed engine manager process, and lists the engine's
 * speakers. InitializeAsync launches the manager only when it is installed through MSI, matches
 * the required major.minor version and is not already running, and then sends USE over a named
 * pipe. ReleaseAsync sends RELEASE and waits for the process this class started. Install state and
 * version come from MSI, the executable path from the registry, and the speaker list from the
 * engine's HTTP API filtered by a CSV file. _initialized guards repeated setup or release per
 * instance, while _managerProcess is static and so shared by all instances.
 */
using log4net;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Unity;
using VoiceVoxLibrary.Properties;

namespace VoiceVoxLibrary
{
    /// <summary>
    /// VoicevoxEngineManagerおよびVOICEVOX Engineのインストール確認・起動・停止・呼出を担うサービスです。
    /// </summary>
    public class VoicevoxEngineService : IVoicevoxEngineService
    {
        /// <summary>ログ出力用の文脈です。</summary>
        /// <remarks>
        /// 作成日 : 2026/05/15
        /// </remarks>
        [Dependency]
        public ILog Log { get; set; }

        /// <summary>初期化済かどうかを示します。</summary>
        /// <remarks>
        /// 作成日 : 2026/05/15
        /// </remarks>
        private bool _initialized = false;

        /// <summary>VoicevoxEngineManagerのプロセスです。</summary>
        /// <remarks>
        /// 作成日 : 2026/05/15
        /// </remarks>
        private static Process _managerProcess = null;

        /// <summary>製品のインストール状態を取得します。5=INSTALLSTATE_DEFAULT状態</summary>
        /// <param name="productCode">プロダクトコード</param>
        /// <remarks>
        /// 作成日 : 2026/05/05
        /// </remarks>
        [DllImport("msi.dll", CharSet = CharSet.Ansi)]
        static extern int MsiQueryProductState(string productCode);

        /// <summary>インストール済み製品の情報を取得します。</summary>
        /// <param name="productCode">プロダクトコード</param>
        /// <param name="property">MSIPROPERTY</param>
        /// <param name="value">バージョン結果</param>
        /// <param name="len">サイズ</param>
        /// <remarks>
        /// 作成日 : 2026/05/05
        /// </remarks>
        [DllImport("msi.dll", CharSet = CharSet.Ansi)]
        static extern int MsiGetProductInfo(string productCode, string property, StringBuilder value, ref int len);

        /// <summary>エンジンマネージャーを必要に応じて起動し、利用開始を通知します。</summary>
        /// <remarks>
        /// 作成日 : 2026/05/15
        /// </remarks>
        public async Task InitializeAsync()
        {
            Log?.Info($"InitializeAsync started.");
            // A second call on the same instance returns here, so USE is sent at most once per
            // initialization.
            if (_initialized) return;

            // Engine Manager 起動はここだけ
            await StartEngineManagerIfNeeded();

            // Checked again after the start attempt because that attempt can return early (not
            // installed, wrong version) or find a manager already running; USE is only sent when
            // some process named VoiceVoxEngineManager exists.
            if (IsInstalled(Resources.VoiceVoxEngineManager_ProductCode) && IsEngineManagerRunning())
            {
                await SendCommandAsync("USE");
            }

            // Set even when nothing was started or sent, so later calls do not retry until
            // ReleaseAsync resets the flag.
            _initialized = true;
        }

        /// <summary>エンジンマネージャーが起動している場合に、解放を通知し、起動したプロセスを破棄します。</summary>
        /// <remarks>
        /// 作成日 : 2026/05/15
        /// </remarks>
        public async Task ReleaseAsync()
        {
            // Nothing is sent unless InitializeAsync completed on this instance.
            if (!_initialized) return;

            // RELEASE goes to any running manager, including one this class did not start, but
            // only the process held in the static _managerProcess is waited for and disposed.
            if (IsEngineManagerRunning())
            {
                await SendCommandAsync("RELEASE");

                // 起動した Engine Manager のプロセスを待機し、完了したら破棄
                if (_managerProcess != null)
                {
                    // Waits at most 2000 ms for the manager to exit after RELEASE; if it is still
                    // running, only the handle is disposed and the process stays alive.
                    _managerProcess.WaitForExit(2000);
                    _managerProcess.Dispose();
                    _managerProcess = null;
                }
            }

            _initialized = false;
        }

        /// <summary>このクラスが使っている資源を開放する</summary>
        /// <remarks>
        /// 作成日 : 2026/05/10
        /// </remarks>
        public void Dispose()
        {
            // ReleaseAsync is started here without being awaited, so Dispose can return while the
            // RELEASE exchange is still in progress.
            ReleaseAsync();
            GC.SuppressFinalize(this);
        }

        /// <summary>Engine Manager が起動済みかどうか</summary>
        /// <returns>bool(true:起動済み, false:起動していない</returns>
        /// <remarks>
        /// 作成日 : 2026/05/15
        /// </remarks>
        public bool IsEngineManagerRunning()
        {
            // Matches by process name only, so any process with that name counts as running,
            // whether or not this class started it.
            return Process.GetProcessesByName("VoiceVoxEngineManager").Length > 0;
        }

        /// <summary>Engine Manager が起動していない場合に起動する</summary>
        /// <remarks>
        /// 作成日 : 2026/05/15
        /// </remarks>
        private async Task StartEngineManagerIfNeeded()
        {
            Log?.Info($"started.");

            Log?.Info($"IsEngineManagerRunning() : {IsEngineManagerRunning()}");
            // When a manager is already running there is nothing to start, and _managerProcess
            // keeps its current value.
            if (IsEngineManagerRunning()) return;

            // プロダクトコードを取得する
            string ProductCd = Resources.VoiceVoxEngineManager_ProductCode;
            Log?.Info($"Search Product Cd : " + ProductCd);

            // Manager.exeをインストールしているかどうか
            if (!IsInstalled(ProductCd))
            {
                Log?.Info($"VoiceVoxEngineManagerがインストールされていないため起動不可");
                return;
            }

            // 特定バージョン以上の場合のみ利用できるため、メジャーバージョンとマイナーバージョンのみチェックする
            string[] reqVer = Resources.VoiceVoxEngineManager_Version.Split(".");
            // A failed MSI lookup gives null, which ends the start attempt. Only the first two
            // dotted parts are compared: for example, required 1.2.0 and installed 1.2.7 match,
            // but installed 1.3.0 does not.
            string[] installedVer = GetInstalledVersion(ProductCd)?.Split(".");
            // Parts are compared as text, so "01" and "1" count as different.
            if (installedVer == null || reqVer[0] != installedVer[0] || reqVer[1] != installedVer[1])
            {
                Log?.Info($"VoiceVoxEngineManagerのバージョンが合っていないため起動不可");
                return;
            }

            // インストールパスを取得する
            string exePath = GetInstallPath(ProductCd);
            // exePath, read from the registry value InstallLocation, becomes FileName below, so it
            // must be the full path of the executable itself, not its folder.
            Log?.Info($"exePath : " + exePath);

            // Managerを起動する
            _managerProcess = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = exePath,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    UseShellExecute = false
                }
            };

            // Each stderr line is copied to the log and the console; a null Data marks the end of
            // the stream and is ignored.
            _managerProcess.ErrorDataReceived += (s, e) =>
            {
                if (e.Data == null)
                {
                    return;
                }

                Log?.Error("[EngineManager Err] " + e.Data);

                Console.WriteLine("[EngineManager ERR] " + e.Data);
            };

            // Start must come before BeginErrorReadLine, and redirecting stderr needs
            // UseShellExecute false, as set above.
            _managerProcess.Start();
            _managerProcess.BeginErrorReadLine();

            Log?.Info($"AppContext.BaseDirectory : " + AppContext.BaseDirectory);
            Log?.Info($"exePath : " + exePath);
            Log?.Info($"VoiceVoxEngineManager Process Started.");

            // A fixed 300 ms pause gives the manager time to start before InitializeAsync connects
            // to its pipe.
            Thread.Sleep(300);
        }

        /// <summary>Engine Manager にコマンドを送信する</summary>
        /// <remarks>
        /// 作成日 : 2026/05/15
        /// </remarks>
        private async Task SendCommandAsync(string cmd)
        {
            Log?.Info($"started.");
            Log?.Info($"cmd : " + cmd);

            // "." is the local machine. The pipe is opened both ways, to write one command and
            // read one reply, and ConnectAsync without a timeout waits until the server side is
            // available.
            using var client = new NamedPipeClientStream(
                ".",
                "VoicevoxEngineManager",
                PipeDirection.InOut,
                PipeOptions.Asynchronous);

            // 先にサーバー接続
            await client.ConnectAsync();

            // UTF-8 without a byte order mark, so the first bytes the manager reads are the
            // command itself.
            var utf8NoBom = new UTF8Encoding(false); // ★ BOM を出さない

            // leaveOpen = true を指定することで、ストリームは外側の using client が破棄する
            using var writer = new StreamWriter(client, utf8NoBom, 
                                                bufferSize: -1, leaveOpen: true)
            {
                AutoFlush = true
            };

            // detectEncodingFromByteOrderMarks lets a reply that starts with a BOM be decoded
            // accordingly; bufferSize -1 selects the default buffer size.
            using var reader = new StreamReader(client, utf8NoBom, 
                                                detectEncodingFromByteOrderMarks: true, 
                                                bufferSize: -1, leaveOpen: true);

            await writer.WriteLineAsync(cmd);
            await writer.FlushAsync(); // AutoFlush があっても明示的に flush しておく

            // Exactly one reply line is read; it is only logged and not returned, so callers
            // cannot see whether the manager accepted the command.
            var result = await reader.ReadLineAsync();
            Log?.Info($"SendCommandAsync return : {result}");
        }

        /// <summary>エンジンから話者情報を取得する</summary>
        /// <returns>List<IVoiceVoxSpeakerInfo>(話者情報)</returns>
        /// <remarks>
        /// 作成日 : 2026/05/15
        /// </remarks>
        public async Task<List<IVoiceVoxSpeakerInfo>> GetSpeakersAsync()
        {
            Log?.Info($"GetSpeakersAsync started.");

            // エンジンが起動していない場合は処理を行わない
            if (!IsEngineManagerRunning()) return new List<IVoiceVoxSpeakerInfo>();

            // A new client is created per call at the engine's fixed local address; whether the
            // engine is available is judged only by the manager process check above.
            using var http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:50021/") };

            var json = await http.GetStringAsync("speakers");
            // Default System.Text.Json options are case-sensitive, so the lowercase property names
            // must match the JSON keys; a JSON null gives a null list, which the return handles.
            var list = JsonSerializer.Deserialize<List<VoiceVoxSpeakerInfo>>(json);

            // The CSV is read from a Resources folder next to the application binaries.
            string csvPath = Path.Combine(AppContext.BaseDirectory, "Resources", "voicevox_charaList.csv");

            // Each line is split on commas: zero-based column 1 holds the speaker UUID and column
            // 2 the flag, and only an exact "1" enables it. For example, "a,uuid-x,1" adds uuid-x,
            // while "a,uuid-y,0" does not.
            var enabledUuids = File.ReadLines(csvPath)
                                    .Select(x => x.Split(','))
                                    .Where(c => c[2] == "1")
                                    .Select(c => c[1])
                                    .ToHashSet();

            // Keeps engine speakers whose UUID is in the enabled set, in the engine's order;
            // speakers missing from the CSV are dropped.
            return list?.Where(x => enabledUuids.Contains(x.speaker_uuid))
                        .Cast<IVoiceVoxSpeakerInfo>()
                        .ToList() ?? new List<IVoiceVoxSpeakerInfo>();
        }

        /// <summary>VOICEVOX マネージャーがインストールされているかどうかを判定します。</summary>
        /// <param name="productCd">プロダクトコード</param>
        /// <returns>bool(true:Installed, false:NotInstall)</returns>
        /// <remarks>
        /// 作成日 : 2026/05/17
        /// </remarks>
		public bool IsInstalled(string productCd)
		{
            // Any exception from the native call, such as msi.dll failing to load, is logged and
            // treated as not installed.
            try
            {
                int result = MsiQueryProductState(productCd);

                Log?.Info($"VoiceVoxEngineManager IsInstalled : {result}");

                // Only INSTALLSTATE_DEFAULT (5) counts as installed; every other state returns
                // false.
                return result == 5;
            }
            catch(Exception ex)
            {
                Log?.Error(ex);
                return false;
            }
		}

        /// <summary>VOICEVOX Engine Managerのインストール先を取得</summary>
        /// <param name="productCd">プロダクトコード</param>
        /// <returns>string(インストールパス)</returns>
        /// <remarks>
        /// 作成日 : 2026/05/17
        /// </remarks>
        public string GetInstallPath(string productCd)
		{
            Log?.Info($"GetInstallPath Started.");

            try
            {
                // The path comes from a fixed key under HKEY_LOCAL_MACHINE, not from MSI.
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\VoiceVoxEngineManager");
                if (key != null)
                {
                    // A missing InstallLocation value yields null, just as a missing key does
                    // below.
                    var path = key.GetValue("InstallLocation")?.ToString();

                    Log?.Info("VoiceVoxEngineManager install path : " + path);

                    // 結果出力
                    return path;

                }
                else
                {
                    return null;
                }
            }
            catch(Exception ex)
            {
                Log?.Error(ex);
                return null;
            }
        }

        /// <summary>インストール済みのバージョンを取得します。</summary>
        /// <param name="productCd">プロダクトコード</param>
        /// <returns>string(バージョン)</returns>
        /// <remarks>
        /// 作成日 : 2026/05/05
        /// </remarks>
        public string GetInstalledVersion(string productCd)
        {
            try
            {
                // size is the buffer capacity in characters, passed by reference so the API can
                // write back the length. Any nonzero return, such as a too-small buffer or an
                // unknown product, gives null.
                int size = 256;
                var sb = new StringBuilder(size);

                // VersionString is the MSI property holding the dotted version, which
                // StartEngineManagerIfNeeded splits on dots.
                if (MsiGetProductInfo(productCd, "VersionString", sb, ref size) == 0)
                {
                    Log?.Info($"VoiceVoxEngineManager ver {sb.ToString()}");

                    // 結果出力
                    return sb.ToString();
                }
                else
                {
                    return null;
                }
            }
            catch(Exception ex)
            {
                Log?.Error(ex);
                return null;
            }
        }

        /// <summary>VoiceVoxEngineManagerのインストール済みのバージョンを取得します。</summary>
        /// <returns>string(バージョン)</returns>
        /// <remarks>
        /// 作成日 : 2026/05/05
        /// </remarks>
        public string GetInstalledVersion()
        {
            // Uses the engine manager product code stored in the resources.
            return GetInstalledVersion(Resources.VoiceVoxEngineManager_ProductCode);
        }
    }
}
