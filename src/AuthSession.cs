/*
 * Holds an optional session token, an optional session id and a validity flag.
 */
#nullable enable
internal sealed class AuthSession : NextByteSource
{
    private SessionToken? _token;
    private string? _sessionId;
    private bool _isValid;
}
