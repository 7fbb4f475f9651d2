// The replacement host: ASP.NET Core serving the program's components with interactive server rendering,
// in place of the desktop webview. Addresses of servers and the app data folder come from configuration.
using Microsoft.Maui.Storage;
using NAudio.CoreAudioApi;

var app = AppHost.Build(args);
app.Run();

public static class AppHost
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        // Serves the framework's script (_framework/blazor.web.js) in every environment, not only in Development.
        builder.WebHost.UseStaticWebAssets();
        AddServices(builder.Services, builder.Configuration);
        builder.Services.AddRazorComponents().AddInteractiveServerComponents();
        var app = builder.Build();
        app.UseStaticFiles();
        app.UseAntiforgery();
        app.MapRazorComponents<App>().AddInteractiveServerRenderMode();
        return app;
    }

    /// <summary>Registers every service the pages and services inject, each interface with its class.</summary>
    public static void AddServices(IServiceCollection services, IConfiguration configuration)
    {
        FileSystem.Root = configuration["DataDirectory"] ?? FileSystem.Root;
        FilePicker.Default.Files = Split(configuration["FilePicker:Files"]);
        MMDeviceEnumerator.CaptureFiles = Split(configuration["Devices:Microphone"]);
        MMDeviceEnumerator.RenderFiles = Split(configuration["Devices:System"]);

        services.AddHttpClient("ai-provider", client => client.BaseAddress = new Uri(configuration["Servers:Ai"]!));
        services.AddHttpClient("ModelDownloads", client => client.BaseAddress = new Uri(configuration["Servers:Models"]!));
        // The licence client's name is a hidden string, so it is the default client.
        services.AddHttpClient(string.Empty, client =>
        {
            if (!string.IsNullOrWhiteSpace(configuration["Servers:License"])) client.BaseAddress = new Uri(configuration["Servers:License"]!);
        });

        services.AddSingleton<ISettingsStore, SettingsStore>();
        services.AddSingleton<IKeyStore, KeyStore>();
        services.AddSingleton<IPlaybookCatalog, PresetStore>();
        services.AddSingleton<IHistoryStore, HistoryStore>();
        services.AddSingleton<IPrivacyStore, PrivacyStore>();
        services.AddSingleton<IDeviceMonitor, StubDeviceMonitor>();
        services.AddSingleton<IChatClient, ChatClient>();
        services.AddSingleton<ITranscriber, AudioTranscriber>();
        services.AddSingleton<IAudioCaptureService, AudioCaptureService>();
        services.AddSingleton<IModelDownloader, FileDownloadService>();
        services.AddSingleton<VoskTranscriber>();
        services.AddSingleton<CloudTranscriber>();
        services.AddSingleton<SpeechEngineSelector>();
        services.AddSingleton(new ExportContext(configuration["Servers:License"]));
        services.AddSingleton<IConversationClient, LicenseManager>();
        services.AddSingleton<MemoryRepository>();
        services.AddSingleton<ContentSource>();
        services.AddSingleton<IProfileSource>(provider => provider.GetRequiredService<ContentSource>());
        services.AddSingleton<VoiceSession>();
    }

    private static string[] Split(string? value) =>
        value?.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) ?? [];
}
