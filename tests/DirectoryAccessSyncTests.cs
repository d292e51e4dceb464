/*
 * Drives DirectoryAccessSync directly with an in-memory directory and checks the rows it leaves
 * behind. It covers which groups and users are added, updated, locked or deleted, and which names
 * clash with local rows and are only reported. It also checks that a failing directory leaves the
 * group table unchanged. Helpers write users, credentials and groups straight through the data
 * objects before each import runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RenvoVio.TorveLio.Core.Metadata.DbObjects;
using RenvoVio.TorveLio.Security;
using RenvoVio.TorveLio.Security.IdentityProvider;
using Xunit;

public class DirectoryAccessSyncTests
{
    /// <summary>
    /// Answers the sync from two public lists that a test fills and may replace between imports;
    /// setting Fails makes the user query throw instead of returning the list.
    /// </summary>
    private class Directory : IIdentityDataProvider
    {
        public List<Group> Groups = new List<Group>();
        public List<User> Users = new List<User>();
        public bool Fails;

        public IEnumerable<Group> GetGroups() => Groups;

        public IEnumerable<User> GetUsers() => Fails ? throw new InvalidOperationException("directory gone") : Users;
    }

    /// <summary>
    /// Creates a user together with a login credential for it; a null externalId gives a user with
    /// no directory link.
    /// </summary>
    private static async Task<SecurityUser> AddUser(string login, string externalId)
    {
        var user = new SecurityUser { Id = Guid.NewGuid(), Name = login, ExternalId = externalId };
        await user.ApplyAsync();
        await new SecurityCredential { Id = Guid.NewGuid(), Login = login, SecurityUserId = user.Id, AuthenticationType = 1 }.ApplyAsync();
        return user;
    }

    /// <summary>
    /// The sync flag decides whether the import treats the group as its own: Old is synced and is
    /// deleted when absent, while Local is not synced and is only reported.
    /// </summary>
    private static Task AddGroup(string name, bool sync) =>
        new SecurityGroup { Id = Guid.NewGuid(), Name = name, IsSyncWithDomainGroup = sync }.ApplyAsync();

    /// <summary>
    /// Sorted so the assertions can compare against a fixed order.
    /// </summary>
    private static async Task<List<string>> GroupsOf(string login) =>
        (await SecurityGroupToSecurityUser.SelectByUser(await ExampleHost.UserId(login))).Select(g => g.SecurityGroupName).OrderBy(n => n).ToList();

    [Fact]
    public async Task ImportAddsReportsLocksAndDeletes()
    {
        using var host = ExampleHost.Start();
        await AddGroup("Local", false);
        await AddGroup("Old", true);
        await AddUser("corp\\clash", null);
        var gone = await AddUser("corp\\gone", "gone");
        var directory = new Directory
        {
            Groups = { new Group { Name = "Sales" }, new Group { Name = "Local" } },
            Users =
            {
                new User { Uid = "anna", Domain = "corp", Name = "Anna", Email = "anna@corp", Groups = new[] { "Sales", "Local", "Unknown" } },
                new User { Uid = "clash", Domain = "corp", Name = "Clash" }
            }
        };

        // Expected group trace: Sales and Local come back (returned 2), Sales is new (added 1),
        // and Old is synced but absent (deleted 1). Local clashes with the unsynced local group,
        // so it is listed as a duplicate instead of being added.
        var result = await new DirectoryAccessSync(directory).ImportAsync();

        Assert.Equal((2, 1, 1), (result.GroupResult.Returned, result.GroupResult.Added, result.GroupResult.Deleted));
        Assert.Equal(new[] { "Local" }, result.GroupResult.DuplicateNames);
        // Users anna and clash come back (returned 2). Anna is added, nobody is updated, and gone
        // is locked because it is linked by externalId yet absent. The login corp\clash already
        // exists with no externalId, so it is reported and left unlinked.
        Assert.Equal((2, 1, 0, 1), (result.UserResult.Returned, result.UserResult.Added, result.UserResult.Updated, result.UserResult.Locked));
        Assert.Equal(new[] { "corp\\clash" }, result.UserResult.DuplicateCredentials);
        Assert.Null((await SecurityGroup.SelectAsync()).FirstOrDefault(g => g.Name == "Old"));
        var credential = await SecurityUser.GetCredentialByLogin("corp\\anna");
        Assert.Equal((byte)AuthenticationType.Domain, credential.AuthenticationType);
        Assert.Equal("anna", (await SecurityUser.SelectByKey(credential.SecurityUserId)).ExternalId);
        // Only Sales remains for anna, because Local is not a synced group and Unknown is not
        // among the directory's groups.
        Assert.Equal(new[] { "Sales" }, await GroupsOf("corp\\anna"));
        Assert.True((await SecurityUser.SelectByKey(gone.Id)).IsLocked);
        Assert.Null((await SecurityUser.SelectByPrincipal("corp\\clash")).ExternalId);
    }

    [Fact]
    public async Task ImportUpdatesAKnownUserByUid()
    {
        using var host = ExampleHost.Start();
        var directory = new Directory
        {
            Groups = { new Group { Name = "Sales" }, new Group { Name = "Support" } },
            Users = { new User { Uid = "anna", Domain = "corp", Name = "Anna", Groups = new[] { "Sales" } } }
        };
        await new DirectoryAccessSync(directory).ImportAsync();
        // The same Uid comes back with a new domain, name and group list, so the second import
        // must find the user by Uid rather than by login.
        directory.Users[0] = new User { Uid = "anna", Domain = "newcorp", Name = "Anna Berg", Groups = new[] { "Support" } };

        var result = await new DirectoryAccessSync(directory).ImportAsync();

        Assert.Equal((0, 1), (result.UserResult.Added, result.UserResult.Updated));
        Assert.Null(await SecurityUser.GetCredentialByLogin("corp\\anna"));
        Assert.Equal("Anna Berg", (await SecurityUser.SelectByPrincipal("newcorp\\anna")).Name);
        Assert.Equal(new[] { "Support" }, await GroupsOf("newcorp\\anna"));
    }

    [Fact]
    public async Task AFailedImportRollsEveryRowBack()
    {
        using var host = ExampleHost.Start();
        var groups = (await SecurityGroup.SelectAsync()).Count;
        var directory = new Directory { Groups = { new Group { Name = "Sales" } }, Fails = true };

        var error = await Assert.ThrowsAsync<Exception>(() => new DirectoryAccessSync(directory).ImportAsync());

        // The exception text wraps the directory's error in a "User import error: " prefix.
        Assert.Equal("User import error: directory gone", error.Message);
        // Sales would have been a new group, so an unchanged group count shows the work done
        // before the failure was rolled back.
        Assert.Equal(groups, (await SecurityGroup.SelectAsync()).Count);
    }
}
