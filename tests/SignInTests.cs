/*
 * Checks cookie sign-in for local and domain logins. It covers the current-user endpoint,
 * impersonation through a query parameter, logoff, and refusals for a wrong password or a locked
 * user.
 */
using System;
using System.Threading.Tasks;
using RenvoVio.TorveLio.Core.Metadata.DbObjects;
using Xunit;

public class SignInTests
{
    [Fact]
    public async Task LocalSignInShowsTheUserWithImpersonationUntilLogoff()
    {
        using var host = ExampleHost.Start();
        var client = host.Client();

        Assert.True(await client.Login("manager", "manager-pass"));
        Assert.Equal("manager", (await client.Json("/account/user")).GetProperty("name").GetString());
        var clerk = await ExampleHost.UserId("clerk");
        // The impersonatedUserId query parameter keeps the manager signed in and adds the
        // impersonated user's id and name to the answer.
        var impersonating = await client.Json($"/account/user?impersonatedUserId={clerk}");
        Assert.Equal(clerk, impersonating.GetProperty("impersonatedUserId").GetGuid());
        Assert.Equal("clerk", impersonating.GetProperty("impersonatedUserName").GetString());
        await client.Json("/account/logoff");
        Assert.True((await client.Json("/account/user")).GetProperty("isAnonymous").GetBoolean());
        // A second logoff, made while already anonymous, still returns true.
        Assert.True((await client.Json("/account/logoff")).GetBoolean());
        Assert.False(await client.Login("manager", "wrong"));
        Assert.False(await client.Login("locked", "locked-pass"));
    }

    [Fact]
    public async Task DomainLoginGoesThroughTheWindowsLogon()
    {
        using var host = ExampleHost.Start();
        var client = host.Client();
        // Adds a second credential with the bare login dave, pointing at the same user as
        // CORP\dave.
        await new SecurityCredential { Id = Guid.NewGuid(), Login = "dave", SecurityUserId = await ExampleHost.UserId("CORP\\dave"), AuthenticationType = 1 }.ApplyAsync();

        Assert.False(await client.Login("CORP\\dave", "wrong"));
        // The bare login is refused even with the right password, so the domain form is required.
        Assert.False(await client.Login("dave", "dave-pass"));
        // The password is checked by the native logon, whose users file is set through the
        // environment in ExampleHost's static constructor.
        Assert.True(await client.Login("CORP\\dave", "dave-pass"));
        Assert.Equal("CORP\\dave", (await client.Json("/account/user")).GetProperty("name").GetString());
    }
}
