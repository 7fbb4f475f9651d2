using Bunit;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
///     The program's own services, joined by AppHost.AddServices as the host joins them, over a fresh app data
///     folder and the stand-in server started in-process on loopback.
/// </summary>
public sealed class TestHost : IAsyncDisposable
{
    private readonly WebApplication _server;

    private TestHost(WebApplication server, string dataDirectory, IReadOnlyDictionary<string, string?> settings)
    {
        _server = server;
        DataDirectory = dataDirectory;
        Settings = settings;
        Services = Build(new ServiceCollection());
    }

    public string DataDirectory { get; }

    public string ServerUrl => _server.Urls.First();

    public IReadOnlyDictionary<string, string?> Settings { get; }

    public ServiceProvider Services { get; }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public static async Task<TestHost> StartAsync(params (string Key, string? Value)[] settings)
    {
        var server = StubServerApp.Build(["--urls", "http://127.0.0.1:0"]);
        await server.StartAsync();
        var url = server.Urls.First();
        // The licence state file's name is hidden, so its side file lands beside the data folder: keep both in one parent.
        var dataDirectory = Directory.CreateDirectory(Path.Combine(Directory.CreateTempSubdirectory("assistant-test-").FullName, "data")).FullName;
        var all = new Dictionary<string, string?>
        {
            ["DataDirectory"] = dataDirectory,
            ["Servers:Ai"] = url + "/v1/",
            ["Servers:Models"] = url + "/models/",
            ["Servers:License"] = url + "/license/activate",
        };
        foreach (var (key, value) in settings) all[key] = value;
        return new TestHost(server, dataDirectory, all);
    }

    /// <summary>A bUnit context whose services are the program's own, registered the same way.</summary>
    public BunitContext CreateRenderer()
    {
        var context = new BunitContext();
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        Build(context.Services);
        return context;
    }

    /// <summary>Speech made with espeak-ng, as 16 kHz 16-bit mono WAV.</summary>
    public string Speak(string text, string name = "speech")
    {
        var raw = Path.Combine(DataDirectory, name + "-raw.wav");
        var wav = Path.Combine(DataDirectory, name + ".wav");
        Run("espeak-ng", "-s", "130", "-w", raw, text);
        Run("sox", raw, "-r", "16000", "-c", "1", "-b", "16", wav);
        return wav;
    }

    /// <summary>Waits up to a minute for what background work (capture, engines, saves) brings about.</summary>
    public static async Task WaitAsync(Func<bool> condition)
    {
        for (var i = 0; i < 600 && !condition(); i++) await Task.Delay(100);
        Assert.True(condition());
    }

    private static void Run(string program, params string[] arguments)
    {
        using var process = System.Diagnostics.Process.Start(program, arguments);
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }

    private ServiceProvider Build(IServiceCollection services)
    {
        services.AddLogging(logging => logging.SetMinimumLevel(LogLevel.Warning));
        AppHost.AddServices(services, new ConfigurationBuilder().AddInMemoryCollection(Settings).Build());
        return services is ServiceCollection collection ? collection.BuildServiceProvider() : null!;
    }

    public async ValueTask DisposeAsync()
    {
        await Services.DisposeAsync();
        await _server.DisposeAsync();
        Directory.Delete(Path.GetDirectoryName(DataDirectory)!, true);
    }
}

/// <summary>Reaches a component's private handlers and state, as its own markup would through its controls.</summary>
public static class Private
{
    private const System.Reflection.BindingFlags Flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public;

    public static async Task CallAsync(object target, string method, params object?[] arguments)
    {
        if (target.GetType().GetMethod(method, Flags)!.Invoke(target, arguments) is Task task) await task;
    }

    public static T Get<T>(object target, string member) =>
        (T)(target.GetType().GetField(member, Flags) is { } field ? field.GetValue(target) : target.GetType().GetProperty(member, Flags)!.GetValue(target))!;

    public static void Set(object target, string field, object? value) => target.GetType().GetField(field, Flags)!.SetValue(target, value);
}
