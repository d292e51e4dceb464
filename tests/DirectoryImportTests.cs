/*
 * Runs the directory import end to end against a directory started from its seed. The import is
 * triggered either by a manager's POST to the import endpoint or by the automatic sync timer, and
 * the tests check the JSON counts and the stored users. A provider built with no configuration
 * shows the error reported when the LDAPConf section is absent.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using RenvoVio.TorveLio.Core;
using RenvoVio.TorveLio.Core.Metadata.DbObjects;
using RenvoVio.TorveLio.Security.Providers;
using Xunit;

public class DirectoryImportTests
{
    [Fact]
    public async Task ImportFromTheDirectoryAddsThenLocksARemovedUser()
    {
        ExampleHost.StartDirectory();
        using var host = ExampleHost.Start();
        var client = host.Client();
        await client.Login("manager", "manager-pass");

        // On a freshly seeded directory, the first import reports two groups and three users
        // added.
        var first = await client.Json("/account/import", HttpMethod.Post);
        Assert.Equal(2, first.GetProperty("groupResult").GetProperty("added").GetInt32());
        Assert.Equal(3, first.GetProperty("userResult").GetProperty("added").GetInt32());
        var boris = await SecurityUser.SelectByPrincipal("corp\\boris");
        Assert.Equal(("Boris Lind", "boris@corp.example"), (boris.Name, boris.Email));
        Assert.Equal(new[] { "Accounting", "Sales" }, boris.Groups.Value.OrderBy(g => g));
        Assert.Equal(SecurityCredential.AuthType.AD, (await SecurityUser.GetCredentialByLogin("corp\\carl")).AuthenticationType);

        // After this user is removed from the directory, the next import locks the local row
        // instead of deleting it.
        ExampleHost.DeleteFromDirectory("carl");
        var second = await client.Json("/account/import", HttpMethod.Post);
        Assert.Equal(1, second.GetProperty("userResult").GetProperty("locked").GetInt32());
        Assert.True((await SecurityUser.SelectByPrincipal("corp\\carl")).IsLocked);
    }

    [Fact]
    public async Task AutoSyncTimerImportsWithoutARequest()
    {
        ExampleHost.StartDirectory();
        // The AutoSyncTimer setting makes the runtime run the import as a background job, so no
        // request is sent.
        using var host = ExampleHost.Start("LDAPConf:AutoSyncTimer=1");
        try
        {
            // Polls up to 100 times with 100 ms pauses, about ten seconds, until the timer's
            // import has created the credential.
            for (var i = 0; i < 100 && await SecurityUser.GetCredentialByLogin("corp\\anna") == null; i++)
                await Task.Delay(100);
            Assert.NotNull(await SecurityUser.GetCredentialByLogin("corp\\anna"));
        }
        finally
        {
            // The runtime is static, so the job is removed even when the assertion fails;
            // otherwise it would keep importing during later tests.
            await TorveLioRuntime.DeleteJob("SecurityProvider");
        }
    }

    [Fact]
    public async Task ImportWithoutLdapConfReportsTheMissingSection()
    {
        var provider = new DefaultSecurityProvider(null, null, null);

        var error = await Assert.ThrowsAsync<Exception>(() => provider.ImportDirectoryAccessAsync());

        Assert.Equal("User import error: Please, fill LDAPConf section in config.json before doing import users.", error.Message);
    }
}
