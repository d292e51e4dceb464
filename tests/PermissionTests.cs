/*
 * Signs in a manager and a clerk alongside an anonymous client. It then checks the boolean answers
 * of the form and code action permission endpoints against the seeded grants.
 */
using System.Threading.Tasks;
using Xunit;

public class PermissionTests
{
    [Fact]
    public async Task FormAndCodeActionPermissionsFollowTheRolesGrants()
    {
        using var host = ExampleHost.Start();
        var anonymous = host.Client();
        var manager = host.Client();
        var clerk = host.Client();
        await manager.Login("manager", "manager-pass");
        await clerk.Login("clerk", "clerk-pass");

        Assert.True((await manager.Json("/account/form?name=Orders&permission=Read")).GetBoolean());
        Assert.False((await clerk.Json("/account/form?name=Orders&permission=Read")).GetBoolean());
        Assert.True((await anonymous.Json("/account/form?name=Welcome&permission=Read")).GetBoolean());
        Assert.False((await anonymous.Json("/account/form?name=Orders&permission=Read")).GetBoolean());
        // A form unknown to the metadata gets a text message instead of a boolean.
        Assert.Equal("This form is not found!", await (await anonymous.GetAsync("/account/form?name=Nothing&permission=Read")).Content.ReadAsStringAsync());

        Assert.True((await manager.Json("/account/codeaction?name=ExportOrders")).GetBoolean());
        // defaultIfPermissionNotExists does not override an existing permission, so the clerk is
        // still refused.
        Assert.False((await clerk.Json("/account/codeaction?name=ExportOrders&defaultIfPermissionNotExists=true")).GetBoolean());
        // For a code action the clerk holds no permission on, setting the flag to true gives true.
        Assert.True((await clerk.Json("/account/codeaction?name=Ungranted&defaultIfPermissionNotExists=true")).GetBoolean());
    }
}
