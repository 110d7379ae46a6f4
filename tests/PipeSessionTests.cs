/*
 * Checks the pipe server's line-based JSON protocol: a hello with the token opens a session,
 * replies echo the request id, and bad JSON, unknown types and a wrong token each get their own
 * error code.
 */
namespace Continuum.Native.Tests;

public class PipeSessionTests
{
    [Fact]
    public async Task HelloWithTheTokenOpensTheSessionAndEachFailureHasItsCode()
    {
        await using (var native = await Native.ServeAsync(new { }, hello: false))
        {
            // Malformed JSON sent before any hello still gets the invalid_json code.
            Assert.Equal("invalid_json", (await native.SendLineAsync("{not json"))!.Value.Error());

            var hello = await native.SendAsync(new { id = "h1", type = "hello", token = Native.Token });
            Assert.Equal("h1", hello.GetProperty("id").GetString());
            Assert.Equal("Continuum.Native", hello.Result().GetProperty("service").GetString());

            // The numeric id comes back as a number, not a string.
            var unknown = await native.SendAsync(new { id = 7, type = "device.reboot" });
            Assert.Equal(7, unknown.GetProperty("id").GetInt32());
            Assert.Equal("unknown_command", unknown.Error());
        }

        await using var refused = await Native.ServeAsync(new { }, hello: false);
        Assert.Equal("unauthorized", (await refused.SendAsync(new { id = 1, type = "hello", token = "wrong" })).Error());
        // A null read here means the server sends nothing after the refusal.
        Assert.Null(await refused.ReadLineAsync());
    }

    [Fact]
    public async Task WithoutAFullTokenThePipeServerExitsWith10()
    {
        Assert.Equal(10, await Native.ExitCodeAsync(null));
        Assert.Equal(10, await Native.ExitCodeAsync("short-token"));
    }
}
