// VOICEVOX Engine Manager と、それが動かす VOICEVOX Engine のスタンドイン(代役)です。本物は Windows 専用のため、ここではこれを使います。
// 名前付きパイプ "VoicevoxEngineManager" で USE / RELEASE を数え、利用者が 0 に戻ると終了します。
// 動いている間は http://127.0.0.1:50021/ で GET /speakers, POST /audio_query, POST /synthesis に答えます。
// 使い方: VoiceVoxEngineManager [話者一覧 JSON のパス(既定: 実行ファイルの隣の speakers.json)]
using System.IO.Pipes;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using NAudio.Utils;
using NAudio.Wave;

string speakersJson = File.ReadAllText(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "speakers.json"));
var styleIds = JsonNode.Parse(speakersJson).AsArray().SelectMany(s => s["styles"].AsArray()).Select(s => (int)s["id"]).ToHashSet();

var listener = new HttpListener();
listener.Prefixes.Add("http://127.0.0.1:50021/");
listener.Start();
_ = Task.Run(async () =>
{
    while (true)
    {
        var context = await listener.GetContextAsync();
        _ = Task.Run(() => Answer(context));
    }
});
Console.WriteLine("VoiceVoxEngineManager stand-in: pipe VoicevoxEngineManager, engine http://127.0.0.1:50021/");

var utf8NoBom = new UTF8Encoding(false);
int users = 0;
while (true)
{
    using var pipe = new NamedPipeServerStream("VoicevoxEngineManager", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
    await pipe.WaitForConnectionAsync();
    using var reader = new StreamReader(pipe, utf8NoBom, false, -1, true);
    using var writer = new StreamWriter(pipe, utf8NoBom, -1, true) { AutoFlush = true };

    string command = await reader.ReadLineAsync();
    string answer = command switch
    {
        "USE" => $"OK {++users}",
        "RELEASE" => $"OK {users = Math.Max(users - 1, 0)}",
        _ => $"ERROR unknown command: {command}",
    };
    Console.WriteLine($"{command} -> {answer}");
    await writer.WriteLineAsync(answer);

    if (command == "RELEASE" && users == 0) break;
}

// エンジンの API に答えます。知らないスタイルID や壊れた要求には、エンジンと同じく JSON のメッセージで 422 を返します。
void Answer(HttpListenerContext context)
{
    var request = context.Request;
    byte[] body;
    try
    {
        int speaker = int.TryParse(request.QueryString["speaker"], out int id) ? id : -1;
        body = request.Url.AbsolutePath switch
        {
            "/speakers" => Encoding.UTF8.GetBytes(speakersJson),
            _ when !styleIds.Contains(speaker) => throw new ArgumentException($"スタイルID {speaker} は存在しません"),
            "/audio_query" => AudioQuery(request.QueryString["text"] ?? "", speaker),
            "/synthesis" => Synthesis(JsonNode.Parse(request.InputStream)),
            _ => throw new ArgumentException($"{request.Url.AbsolutePath} はありません"),
        };
    }
    catch (Exception ex)
    {
        context.Response.StatusCode = 422;
        body = JsonSerializer.SerializeToUtf8Bytes(new { detail = ex.Message });
    }
    context.Response.OutputStream.Write(body);
    context.Response.Close();
}

// テキストの 1 文字を 1 モーラとし、スタイルID から決めた高さ(対数 F0)を付けた音声合成用のクエリを作ります。
byte[] AudioQuery(string text, int speaker) => JsonSerializer.SerializeToUtf8Bytes(new
{
    accent_phrases = new[] { new { moras = text.Select(c => new { text = c.ToString(), vowel_length = 0.15, pitch = Math.Log(150 + 10 * speaker) }) } },
    speedScale = 1.0,
    outputSamplingRate = 24000,
    kana = text,
});

// クエリのモーラごとに、その高さと長さの正弦波を 16bit PCM モノラルの WAV に書きます。
byte[] Synthesis(JsonNode query)
{
    int rate = (int)query["outputSamplingRate"];
    var wav = new MemoryStream();
    using (var writer = new WaveFileWriter(new IgnoreDisposeStream(wav), new WaveFormat(rate, 16, 1)))
    {
        foreach (var mora in query["accent_phrases"].AsArray().SelectMany(p => p["moras"].AsArray()))
        {
            double frequency = Math.Exp((double)mora["pitch"]);
            int samples = (int)((double)mora["vowel_length"] / (double)query["speedScale"] * rate);
            // Each mora is written as a plain sine tone, where the real engine synthesizes the
            // speaker's voice.
            for (int i = 0; i < samples; i++) writer.WriteSample((float)(0.3 * Math.Sin(2 * Math.PI * frequency * i / rate)));
        }
    }
    return wav.ToArray();
}
