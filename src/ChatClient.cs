using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;

/// <summary>
///     The AI chat client: OpenAI-style chat completions through the "ai-provider" HTTP client, with the model,
///     answer length and optional base URL from the settings and the chat key from the key store.
/// </summary>
public sealed class ChatClient(IHttpClientFactory httpClientFactory, IKeyStore keys, ISettingsStore settings, ILogger<ChatClient> logger) : IChatClient
{
    public Task<string> SendMessageAsync(string prompt, string label, string callId, CancellationToken cancellationToken = default)
    {
        logger.LogInformation("Chat request {Label} ({CallId})", label, callId);
        return SendMessagesAsync([new ChatMessage("user", prompt)], cancellationToken);
    }

    /// <summary>The answer's text; a refused request throws HttpRequestException with the server's message.</summary>
    public async Task<string> SendMessagesAsync(IReadOnlyList<ChatMessage> messages, CancellationToken cancellationToken = default)
    {
        await settings.LoadAsync(cancellationToken).ConfigureAwait(false);
        var ai = settings.GetSettings().Ai;
        // An empty BaseUrl leaves the path relative, so the client's configured BaseAddress applies.
        var url = string.IsNullOrWhiteSpace(ai.BaseUrl) ? "chat/completions" : ai.BaseUrl.TrimEnd('/') + "/chat/completions";
        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = JsonContent.Create(new
            {
                model = ai.Model,
                messages = messages.Select(message => new { role = message.Role, content = message.Content }),
                max_tokens = ai.Length.MaxTokens
            })
        };
        var key = await keys.ReadAsync(ResourceStrings.Get(1651076003), cancellationToken).ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(key))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);

        using var response = await httpClientFactory.CreateClient("ai-provider").SendAsync(request, cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException(CloudTranscriber.DescribeHttpError("Chat request", response.StatusCode, body), null, response.StatusCode);
        return JsonNode.Parse(body)?["choices"]?[0]?["message"]?["content"]?.GetValue<string>()
               ?? throw new InvalidOperationException("The chat answer holds no message.");
    }

    /// <summary>The settings page's test: one tiny request; any failure comes back as an unsuccessful result.</summary>
    public async Task<ChatResult> TestAsync(CancellationToken cancellationToken = default)
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            var answer = await SendMessagesAsync([new ChatMessage("user", "Reply with OK.")], cancellationToken).ConfigureAwait(false);
            var message = string.IsNullOrWhiteSpace(answer) ? $"Connected to {settings.GetSettings().Ai.Model}." : answer;
            return new ChatResult(true, message, (int)stopwatch.ElapsedMilliseconds);
        }
        catch (Exception exception)
        {
            logger.LogWarning(exception, "Chat test failed.");
            return new ChatResult(false, exception.Message, (int)stopwatch.ElapsedMilliseconds);
        }
    }
}
