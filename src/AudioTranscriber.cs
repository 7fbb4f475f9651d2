/*
 * Converts a non-empty audio byte array into text. It reads a stored key, builds a prompt that
 * embeds the audio as Base64 along with a format string from HashFormatter, and sends it through
 * the chat client under a fresh call id. Empty audio, a blank key, a null format or a blank reply
 * each throw InvalidDataException.
 */
using System.IO;
using Microsoft.Extensions.Logging;

public sealed partial class AudioTranscriber : ITranscriber
{
    private readonly IChatClient client;
    private readonly IKeyStore keys;
    private readonly ISettingsStore settings;
    private readonly ILogger<AudioTranscriber> logger;

    public AudioTranscriber(
        IChatClient client,
        IKeyStore keys,
        ISettingsStore settings,
        ILogger<AudioTranscriber> logger)
    {
        this.client = client;
        this.keys = keys;
        this.settings = settings;
        this.logger = logger;
    }

    public async Task<string> TranscribeAsync(byte[] audio, string label, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(audio);
        if (audio.Length == 0)
        {
            throw new InvalidDataException(ResourceStrings.Get(1651203761));
        }

        // The key is read before any encoding, so a missing key fails without Base64-encoding the
        // audio.
        var token = await keys.ReadAsync(ResourceStrings.Get(1651076003), cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(token))
        {
            throw new InvalidDataException(ResourceStrings.Get(1651203728));
        }

        var audioFormat = HashFormatter.Format(audio) ?? throw new InvalidDataException(ResourceStrings.Get(1651203397));
        // Base64 makes the audio about a third larger: a 3,000-byte clip adds 4,000 characters to
        // the prompt.
        var prompt = ResourceStrings.Get(1651031879) + audioFormat + ResourceStrings.Get(1651203569) + Convert.ToBase64String(audio);
        var callId = CreateCallId();
        // Only the label and call id are logged, never the audio or the prompt.
        logger.LogInformation(ResourceStrings.Get(1651203552), label, callId);
        var output = await client.SendMessageAsync(prompt, ResourceStrings.Get(1651203529), callId, cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(output))
        {
            throw new InvalidDataException(ResourceStrings.Get(1651196543));
        }

        return output;
    }
}
