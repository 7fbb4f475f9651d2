// Plain stand-in servers for the remote services the meeting assistant calls over HTTP:
// the AI chat model (/v1/chat/completions), cloud transcription (/v1/audio/transcriptions),
// model archives (/models/{name}.zip) and the licence server (/license...).
// The chat answer is computed from the request text; it is no model. Transcription runs the
// local pocketsphinx through PocketSphinx.cs. The licence server refuses every key.
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

// Build only maps the routes and returns the app without starting it, and each handler answers
// from its own request alone, with no state shared between calls.
StubServerApp.Build(args).Run();

public static class StubServerApp
{
    static readonly Regex ModelName = new("^[A-Za-z0-9._-]+$", RegexOptions.Compiled);

    static readonly string[] ModelFiles = ["am/final.mdl", "conf/mfcc.conf", "conf/model.conf", "graph/HCLr.fst",
        "graph/Gr.fst", "graph/phones/word_boundary.int", "ivector/final.ie"];

    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        app.MapPost("/v1/chat/completions", ChatAsync);
        app.MapPost("/v1/audio/transcriptions", TranscribeAsync);
        app.MapGet("/models/{name}.zip", (string name) =>
            ModelName.IsMatch(name) ? Results.File(ModelZip(name), "application/zip", name + ".zip") : Results.NotFound());
        RequestDelegate refuse = context => Results.Json(
            new { error = "license_refused", message = "The stand-in licence server refuses every key." },
            statusCode: StatusCodes.Status403Forbidden).ExecuteAsync(context);
        app.Map("/license", refuse);
        app.Map("/license/{**rest}", refuse);
        return app;
    }

    static IResult Error(string message, int status = StatusCodes.Status400BadRequest) =>
        Results.Json(new { error = new { message } }, statusCode: status);

    static async Task<IResult> ChatAsync(HttpRequest request)
    {
        JsonDocument body;
        try { body = await JsonDocument.ParseAsync(request.Body); }
        catch (JsonException) { return Error("request body is not JSON"); }
        using (body)
        {
            var root = body.RootElement;
            var model = root.TryGetProperty("model", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString()! : "";
            var messages = new List<(string Role, string Content)>();
            if (root.TryGetProperty("messages", out var list) && list.ValueKind == JsonValueKind.Array)
                foreach (var item in list.EnumerateArray())
                    messages.Add((Text(item, "role"), Text(item, "content")));
            var lastUser = messages.LastOrDefault(x => x.Role == "user");
            if (lastUser.Role is null)
                return Error("no user message");
            var system = messages.FirstOrDefault(x => x.Role == "system").Content ?? "";
            system = system[..Math.Min(60, system.Length)];
            var answer = $"Stand-in answer to: {lastUser.Content}\n(system prompt: {system}, {messages.Count} messages)";
            // Usage counts whitespace-separated words, not tokenizer tokens, so these numbers
            // differ from what OpenAI's API reports for the same text.
            var promptTokens = messages.Sum(x => Words(x.Content));
            var completionTokens = Words(answer);
            return Results.Json(new
            {
                id = "chatcmpl-stand-in-" + Guid.NewGuid().ToString("N")[..12],
                @object = "chat.completion",
                created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                model,
                choices = new[] { new { index = 0, message = new { role = "assistant", content = answer }, finish_reason = "stop" } },
                usage = new { prompt_tokens = promptTokens, completion_tokens = completionTokens, total_tokens = promptTokens + completionTokens },
            });
        }
    }

    static string Text(JsonElement item, string name) =>
        item.ValueKind == JsonValueKind.Object && item.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";

    static int Words(string text) => text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;

    static async Task<IResult> TranscribeAsync(HttpRequest request)
    {
        // Only the uploaded file is read; a model field or any other form value is ignored,
        // whereas OpenAI's transcription endpoint requires a model.
        var file = request.HasFormContentType ? (await request.ReadFormAsync()).Files.GetFile("file") : null;
        if (file is null || file.Length == 0)
            return Error("missing file");
        using var buffer = new MemoryStream();
        await file.CopyToAsync(buffer);
        // Only 16-bit PCM mono WAV is accepted here, while OpenAI's endpoint also takes other
        // formats such as mp3 and stereo audio.
        if (!TryReadWav(buffer.ToArray(), out var pcm, out var sampleRate, out var problem))
            return Error(problem);
        try
        {
            var text = await Task.Run(() => PocketSphinx.Recognize(To16k(pcm, sampleRate), 16000));
            return Results.Json(new { text });
        }
        catch (Exception e) { return Error(e.Message, StatusCodes.Status500InternalServerError); }
    }

    // pocketsphinx's en-us model only takes 16 kHz, so other rates are linearly resampled first.
    static byte[] To16k(byte[] pcm, int rate)
    {
        if (rate == 16000) return pcm;
        var input = new short[pcm.Length / 2];
        Buffer.BlockCopy(pcm, 0, input, 0, input.Length * 2);
        var output = new short[(int)((long)input.Length * 16000 / rate)];
        for (var i = 0; i < output.Length; i++)
        {
            var x = (double)i * rate / 16000;
            var j = (int)x;
            var next = input[Math.Min(j + 1, input.Length - 1)];
            output[i] = (short)Math.Round(input[j] + (next - input[j]) * (x - j));
        }
        var result = new byte[output.Length * 2];
        Buffer.BlockCopy(output, 0, result, 0, result.Length);
        return result;
    }

    // Minimal RIFF/WAVE reader: accepts 16-bit PCM mono only.
    static bool TryReadWav(byte[] wav, out byte[] pcm, out int sampleRate, out string problem)
    {
        pcm = []; sampleRate = 0; problem = "file is not a 16-bit PCM mono WAV";
        if (wav.Length < 12 || Encoding.ASCII.GetString(wav, 0, 4) != "RIFF" || Encoding.ASCII.GetString(wav, 8, 4) != "WAVE")
            return false;
        bool haveFormat = false;
        for (var pos = 12; pos + 8 <= wav.Length;)
        {
            var id = Encoding.ASCII.GetString(wav, pos, 4);
            var size = (int)Math.Min(BitConverter.ToUInt32(wav, pos + 4), (uint)(wav.Length - pos - 8));
            var start = pos + 8;
            if (id == "fmt " && size >= 16)
            {
                var format = BitConverter.ToUInt16(wav, start);
                var channels = BitConverter.ToUInt16(wav, start + 2);
                sampleRate = BitConverter.ToInt32(wav, start + 4);
                var bits = BitConverter.ToUInt16(wav, start + 14);
                if ((format != 1 && format != 0xFFFE) || channels != 1 || bits != 16 || sampleRate <= 0)
                    return false;
                haveFormat = true;
            }
            else if (id == "data")
            {
                if (!haveFormat)
                    return false;
                pcm = wav[start..(start + size - size % 2)];
                return true;
            }
            pos = start + size + (size & 1);
        }
        return false;
    }

    static byte[] ModelZip(string name)
    {
        using var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var path in ModelFiles)
            {
                using var writer = new StreamWriter(zip.CreateEntry($"{name}/{path}").Open());
                writer.Write($"stand-in model file: {path}\n");
            }
        return stream.ToArray();
    }
}
