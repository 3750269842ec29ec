// VoiceVoxLibrary を使うプログラムの役をする例です: Unity コンテナーに log4net の ILog と二つのサービスを登録して解決し、
// エンジンを使い始め、インストール済みバージョンと話者を表示し、テキストを話させて再生完了を待ち、エンジンを解放します。
// 使い方: VoiceVoxLibrary.Example <テキスト> <スタイルID>
using log4net;
using log4net.Config;
using Unity;
using VoiceVoxLibrary;

BasicConfigurator.Configure();

var container = new UnityContainer();
// RegisterInstance hands this one logger to every resolved type that asks the container for an
// ILog.
container.RegisterInstance<ILog>(LogManager.GetLogger("VoiceVoxLibrary"));
container.RegisterType<IVoicevoxEngineService, VoicevoxEngineService>();
container.RegisterType<IVoicevoxService, VoicevoxService>();

var engine = container.Resolve<IVoicevoxEngineService>();
var voice = container.Resolve<IVoicevoxService>();

await engine.InitializeAsync();
Console.WriteLine($"Installed version: {engine.GetInstalledVersion()}");
foreach (var speaker in await engine.GetSpeakersAsync())
{
    Console.WriteLine($"{speaker.name}: {string.Join(", ", speaker.styles.Select(s => $"{s.name}={s.id}"))}");
}

var completed = new TaskCompletionSource();
// Subscribing before PlayAsync means a completion raised during or right after that call still
// sets the task, and TrySetResult ignores any later raise.
voice.PlaybackCompleted += () => completed.TrySetResult();
// If an argument is missing or the style ID is not a number, this line throws before anything is
// spoken.
await voice.PlayAsync(args[0], int.Parse(args[1]));
await completed.Task;
Console.WriteLine("PlaybackCompleted");

await engine.ReleaseAsync();
