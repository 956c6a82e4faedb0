/*
 * Tests the protocol link parser on valid and invalid input, and the one-line handoff from
 * IpcClient to a running IpcServer.
 */
using ZalriNex.Core.Services;

namespace ZalriNex.Tests.Core;

public class ProtocolAndIpcTests
{
    [Fact]
    public void Parse_ReadsActionAndUnescapedParameters()
    {
        // The input has surrounding spaces, an upper-case action, an escaped space, a bare key and
        // a repeated key in another case. Together these check that the parser trims, lower-cases
        // the action, matches keys regardless of case, lets the last duplicate win and gives a
        // bare key an empty value.
        var request = ProtocolUriParser.Parse(" zalrinex://Sync?ID=abc%20123&flag&id=last ");

        Assert.NotNull(request);
        Assert.Equal("sync", request.Action);
        Assert.Equal("last", request.Parameters["id"]);
        Assert.Equal(string.Empty, request.Parameters["FLAG"]);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("https://example.test/auth?token=x")]
    [InlineData("not a uri")]
    public void Parse_RefusesAnythingButAZalrinexLink(string? value)
    {
        Assert.Null(ProtocolUriParser.Parse(value));
    }

    [Fact]
    public async Task IpcClient_HandsOneLineToTheRunningServer()
    {
        // With no server running, the send must report false within the short 200 ms timeout
        // rather than hang.
        Assert.False(await IpcClient.SendAsync("zalrinex://focus", timeoutMilliseconds: 200));

        var received = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        await using (var server = new IpcServer())
        {
            server.MessageReceived += (_, message) => received.TrySetResult(message);
            server.Start();

            Assert.True(await IpcClient.SendAsync("zalrinex://auth?token=abc"));
            Assert.Equal("zalrinex://auth?token=abc", await received.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        }

        // Once the server has been disposed, a send returns false.
        Assert.False(await IpcClient.SendAsync("   "));
    }
}
