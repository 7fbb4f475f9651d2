/// <summary>The licence manager as the program joins it, against the stand-in licence server that refuses every key.</summary>
public sealed class LicenseTests
{
    [Fact]
    public async Task EnteredKeyIsRefusedAndRevalidationStaysUnlicensed()
    {
        await using var host = await TestHost.StartAsync();
        var licence = host.Get<IConversationClient>();

        // ParseAsync is the activation path: it sends the key, gets back an invalid result and
        // leaves the status unlicensed.
        var activation = await licence.ParseAsync("ABCD-1234", default);
        Assert.False(activation.IsValid());
        Assert.False(licence.GetLicenseStatus().IsLicensed);

        // GetStatusAsync checks the stored key again, and ResultSource.Server shows that the
        // refusal came from the server's answer.
        var status = await licence.GetStatusAsync(default);
        Assert.False(status.IsValid());
        Assert.Equal("The licence server refused the key.", status.GetMessage());
        Assert.Equal(ResultSource.Server, status.Status.GetSource());
        Assert.False(licence.GetLicenseStatus().IsLicensed);
    }

    [Fact]
    public async Task ResetClearsTheStoredKey()
    {
        await using var host = await TestHost.StartAsync();
        var licence = host.Get<IConversationClient>();
        await licence.ParseAsync("ABCD-1234", default);

        // Resetting drops the stored key, so the next status check reports that no key is stored
        // instead of asking the server.
        await licence.ResetAsync(default);

        var status = await licence.GetStatusAsync(default);
        Assert.Equal("No licence key is stored.", status.GetMessage());
        Assert.False(licence.GetLicenseStatus().IsLicensed);
    }

    [Fact]
    public async Task WithoutLicenceServerActivationFailsWithoutRequest()
    {
        // An empty Servers:License overrides the host's server address, so activation fails before
        // any request is made and no key is stored.
        await using var host = await TestHost.StartAsync(("Servers:License", ""));
        var licence = host.Get<IConversationClient>();

        var activation = await licence.ParseAsync("ABCD-1234", default);

        Assert.False(activation.IsValid());
        Assert.Equal("No licence server is configured.", activation.GetMessage());
        Assert.Equal("No licence key is stored.", (await licence.GetStatusAsync(default)).GetMessage());
    }

    [Fact]
    public async Task UnreachableServerKeepsItUnlicensed()
    {
        // Nothing is expected to listen on loopback port 1, so the request fails to connect and
        // the key stays unlicensed.
        await using var host = await TestHost.StartAsync(("Servers:License", "http://127.0.0.1:1/"));
        var licence = host.Get<IConversationClient>();

        Assert.False((await licence.ParseAsync("ABCD-1234", default)).IsValid());
        var status = await licence.GetStatusAsync(default);

        Assert.False(status.IsValid());
        Assert.Equal("The licence server could not be reached.", status.GetMessage());
        Assert.False(licence.GetLicenseStatus().IsLicensed);
    }
}
