/*
 * Supplies the navigation menu's injected services, the content of its links and its refresh
 * handlers. Each link renders an icon at size 15 and, when Compact is off, a space and the label
 * after it; GetNavLinkClass adds a compact CSS class in the same mode. A settings change loads the
 * settings again, re-reads whether the chat key is available into _isConnected and then
 * re-renders. A session state change only re-renders. Both handlers go through InvokeAsync, so the
 * work runs on the component's dispatcher whatever thread raised the event.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

public sealed partial class NavigationMenu
{
    /// <summary>
    /// Each injected property writes to a backing field, so the rest of the component can use the
    /// fields directly.
    /// </summary>
    [Inject] private NavigationManager Navigation { get => _navigation; set => _navigation = value; }
    [Inject] private VoiceSession VoiceSession { get => _voiceSession; set => _voiceSession = value; }
    [Inject] private IPrivacyStore Privacy { get => _privacy; set => _privacy = value; }
    [Inject] private IKeyStore Keys { get => _keys; set => _keys = value; }
    [Inject] private ISettingsStore Settings { get => _settings; set => _settings = value; }

    private string GetNavLinkClass() => Compact ? "nav-link nav-link-compact" : "nav-link";

    /// <summary>Loads the settings and reads whether the chat key is set, which the footer shows as connected.</summary>
    private async Task LoadChatKeyStateAsync()
    {
        await Settings.LoadAsync();
        // The key name comes from the resource strings; _isConnected is the only state this method
        // writes.
        _isConnected = await Keys.IsAvailableAsync(ResourceStrings.Get(1651076003));
    }

    private void HomeLinkContent(RenderTreeBuilder builder) => Link(builder, "home", "Home");

    private void LiveLinkContent(RenderTreeBuilder builder) => Link(builder, "mic", "Live session");

    private void PlaybooksLinkContent(RenderTreeBuilder builder) => Link(builder, "menu_book", "Playbooks");

    private void SourcesLinkContent(RenderTreeBuilder builder) => Link(builder, "description", "Sources");

    private void SessionsLinkContent(RenderTreeBuilder builder) => Link(builder, "history", "Sessions");

    private void SettingsLinkContent(RenderTreeBuilder builder) => Link(builder, "settings", "Settings");

    private void LicenceLinkContent(RenderTreeBuilder builder) => Link(builder, "key", "Licence");

    private void Link(RenderTreeBuilder builder, string icon, string label)
    {
        builder.OpenComponent<IconComponent>(0);
        builder.AddComponentParameter(1, "IconName", icon);
        builder.AddComponentParameter(2, "Size", 15);
        builder.CloseComponent();
        // Compact mode leaves only the icon; in full mode the leading space keeps the label apart
        // from it.
        if (!Compact) builder.AddContent(3, " " + label);
    }

    /// <summary>
    /// The returned task is discarded, so whoever raises the event does not wait for the reload and
    /// render.
    /// </summary>
    private void OnSettingsChanged(object? sender, EventArgs e) => _ = InvokeAsync(async () =>
    {
        await LoadChatKeyStateAsync();
        StateHasChanged();
    });

    private void OnSessionStateChanged(object? sender, EventArgs e) => _ = InvokeAsync(StateHasChanged);
}
