/// <summary>
///     The recording (privacy) state: recording follows the RecordingEnabled setting until SetRecordingAsync sets
///     it, and ReloadAsync reloads it after a settings or licence change. The alert is on while others'
///     voices (system audio) are recorded and the indicator is wanted.
/// </summary>
public sealed class PrivacyStore(ISettingsStore settings) : IPrivacyStore
{
    private bool? _recording;

    public event EventHandler? StateChanged;

    public PrivacyState GetState()
    {
        var current = settings.GetCurrent();
        var recording = _recording ?? current.RecordingEnabled;
        return new PrivacyState(recording, recording && current.Privacy.ShowIndicator && current.Privacy.RecordSystemAudio && current.Audio.CaptureSystem);
    }

    public PrivacyState GetCurrent() => GetState();

    public Task SetRecordingAsync(bool enabled, CancellationToken cancellationToken = default)
    {
        _recording = enabled;
        StateChanged?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    public async Task ReloadAsync(CancellationToken cancellationToken)
    {
        await settings.LoadAsync(cancellationToken).ConfigureAwait(false);
        _recording = null;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }
}
