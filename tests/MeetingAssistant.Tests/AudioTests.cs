using NAudio.CoreAudioApi;
using NAudio.Wave;

public sealed class AudioTests
{
    private const string Sentence = "open the door please";

    [Fact]
    public async Task Captured_speech_becomes_a_chunk_that_the_downloaded_Vosk_model_transcribes()
    {
        await using var speaker = await TestHost.StartAsync();
        // The second host's microphone setting names the spoken file, so its capture streams that
        // speech.
        await using var host = await TestHost.StartAsync(("Devices:Microphone", speaker.Speak(Sentence)));

        var frame = await ListenAsync(host, TimeSpan.FromSeconds(15));
        Assert.NotNull(frame);
        Assert.Equal((AudioSource.Microphone, 16_000), (frame.Source, frame.Utterance.SampleRate));

        await host.Get<IModelDownloader>().DownloadAsync(ModelCatalog.Find(null).Id, default);
        var engine = await host.Get<SpeechEngineSelector>().GetEngineAsync(default);
        var result = await Assert.IsType<VoskTranscriber>(engine).TranscribeAsync(frame.Utterance, default);
        Assert.True(result.IsSuccess, result.Error);
        Assert.False(string.IsNullOrWhiteSpace(result.Text));
        // FinalResult returns JSON, so a brace in the text would mean the transcriber passed that
        // JSON through instead of extracting the text field.
        Assert.DoesNotContain("{", result.Text);
    }

    [Fact]
    public async Task Cloud_engine_transcribes_speech_through_the_configured_server_unless_speech_must_stay_local()
    {
        await using var host = await TestHost.StartAsync();
        using var reader = new WaveFileReader(host.Speak(Sentence));
        var pcm = new byte[reader.Length];
        reader.ReadExactly(pcm);
        var settings = host.Get<ISettingsStore>();
        await settings.UpdateAsync(s => s.Transcription.Provider = TranscriptionProvider.OpenAI);

        var engine = await host.Get<SpeechEngineSelector>().GetEngineAsync(default);
        var result = await Assert.IsType<CloudTranscriber>(engine).TranscribeAsync(new Utterance(pcm, 16_000, null, null, 2), default);
        Assert.True(result.IsSuccess, result.Error);
        Assert.False(string.IsNullOrWhiteSpace(result.Text));
        // An already cancelled token has to surface as an exception rather than as a failed
        // result.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => engine.TranscribeAsync(new Utterance(pcm, 16_000, null, null, 2), new CancellationToken(true)));

        // LocalOnly takes precedence over the OpenAI provider chosen above, so the selector falls
        // back to Vosk.
        await settings.UpdateAsync(s => s.Privacy.LocalOnly = true);
        Assert.IsType<VoskTranscriber>(await host.Get<SpeechEngineSelector>().GetEngineAsync(default));
    }

    [Fact]
    public async Task Downloaded_model_is_installed_replacing_an_older_copy_and_passes_the_Vosk_check()
    {
        await using var host = await TestHost.StartAsync();
        var downloader = host.Get<IModelDownloader>();
        var model = ModelCatalog.Find("");
        await downloader.DownloadAsync(model.Id, default);
        var folder = downloader.GetPathForModel(model.Id);
        Assert.NotNull(folder);
        // The planted file shows that a second download replaces the folder instead of merging
        // into it.
        File.WriteAllText(Path.Combine(folder, "stale.txt"), "old copy");

        await downloader.DownloadAsync(model.Id, default);
        Assert.False(File.Exists(Path.Combine(folder, "stale.txt")));
        var check = await host.Get<VoskTranscriber>().CheckAsync(default);
        Assert.True(check.IsSuccess, check.Error);
    }

    [Fact]
    public async Task Empty_capture_is_no_speech_without_a_model_or_a_reachable_endpoint()
    {
        await using var host = await TestHost.StartAsync();
        await host.Get<ISettingsStore>().UpdateAsync(s => s.Transcription.BaseUrl = "http://127.0.0.1:9");
        foreach (ISpeechEngine engine in new ISpeechEngine[] { host.Get<VoskTranscriber>(), host.Get<CloudTranscriber>() })
        {
            // With no model and an unreachable base URL, both engines must still report success
            // with empty text, so empty input cannot depend on either.
            var result = await engine.TranscribeAsync(new Utterance([], 16_000, null, null, 0), default);
            Assert.Equal((true, ""), (result.IsSuccess, result.Text));
        }
    }

    [Fact]
    public async Task Vosk_without_its_model_fails_with_the_reason()
    {
        await using var host = await TestHost.StartAsync();
        // 3200 bytes of 16-bit mono at 16 kHz are 1600 samples, which is 0.1 s of silence,
        // matching the last argument.
        var result = await host.Get<VoskTranscriber>().TranscribeAsync(new Utterance(new byte[3200], 16_000, null, null, 0.1), default);
        Assert.False(result.IsSuccess);
        Assert.Contains("isn't downloaded yet", result.Error);
    }

    [Fact]
    public async Task Sound_below_the_silence_threshold_raises_no_chunk()
    {
        await using var speaker = await TestHost.StartAsync();
        var quiet = Path.Combine(speaker.DataDirectory, "quiet.wav");
        // 48,000 samples at 16 kHz make 3 s of a sine peaking at ±200 in 16-bit terms.
        using (var writer = new WaveFileWriter(quiet, new WaveFormat(16_000, 16, 1)))
            for (var i = 0; i < 48_000; i++)
                writer.WriteSample((float)(Math.Sin(i / 5d) * 200 / 32768));
        await using var host = await TestHost.StartAsync(("Devices:Microphone", quiet));

        // At speed 20 the 2 s wait covers about 40 s of capture, well past the 3 s file and into
        // silence.
        Assert.Null(await ListenAsync(host, TimeSpan.FromSeconds(2)));
    }

    /// <summary>Listens to the host's microphone until the first chunk or the wait ends.</summary>
    private static async Task<UtteranceEventArgs?> ListenAsync(TestHost host, TimeSpan wait)
    {
        // Speed is static, so it stays at 20 for every later capture in the process; each 100 ms
        // buffer then falls due every 5 ms.
        WasapiCapture.Speed = 20;
        var capture = host.Get<IAudioCaptureService>();
        // Asynchronous continuations keep the awaiting test code off the capture thread that
        // raises the event.
        var first = new TaskCompletionSource<UtteranceEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        // TrySetResult keeps the first chunk and ignores any later ones.
        capture.UtteranceCaptured += (_, e) => first.TrySetResult(e);
        await capture.StartAsync();
        Assert.True(capture.IsListening);
        await Task.WhenAny(first.Task, Task.Delay(wait));
        await capture.StopAsync();
        return first.Task.IsCompleted ? first.Task.Result : null;
    }
}
