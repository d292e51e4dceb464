/*
 * Mirrors directory groups and users from an IIdentityDataProvider into the SecurityGroup,
 * SecurityUser, SecurityCredential and SecurityGroupToSecurityUser rows inside one shared
 * transaction. ImportAsync runs the group pass and then the user pass, and commits only if both
 * finish. Each pass loads the current rows once, compares them in memory with the provider's list,
 * and writes inserts, updates and deletes row by row. Groups are matched by name and users by
 * ExternalId against the directory Uid. Only groups flagged IsSyncWithDomainGroup are created,
 * deleted or linked by the import. The counts from both passes come back together in one
 * ImportDirectoryAccessResult.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using RenvoVio.TorveLio.Core;
using RenvoVio.TorveLio.Core.DataProvider;
using RenvoVio.TorveLio.Core.ORM;
using RenvoVio.TorveLio.Core.Metadata.DbObjects;
using RenvoVio.TorveLio.Core.Security;
using RenvoVio.TorveLio.Security.IdentityProvider;
using System.Data;

namespace RenvoVio.TorveLio.Security
{
    public class DirectoryAccessSync
    {
        private readonly IIdentityDataProvider _provider;

        public DirectoryAccessSync(IIdentityDataProvider provider)
        {
            _provider = provider;
        }

        /// <summary>
        /// Returns the group and user counts, or throws after rolling back so that no partial
        /// import is left behind.
        /// </summary>
        public async Task<ImportDirectoryAccessResult> ImportAsync()
        {
            using var shared = new SharedTransaction();
            await shared.BeginTransactionAsync(IsolationLevel.ReadCommitted).ConfigureAwait(false);
            try
            {
                // Groups are imported before users, and the user pass selects groups again
                // afterwards. As a result, user links are resolved against the groups as they
                // stand after the group pass.
                var result = new ImportDirectoryAccessResult
                {
                    GroupResult = await ImportGroupsAsync().ConfigureAwait(false),
                    UserResult = await ImportUsersAsync().ConfigureAwait(false)
                };
                await shared.CommitAsync().ConfigureAwait(false);
                return result;
            }
            catch (Exception e)
            {
                await shared.RollbackAsync().ConfigureAwait(false);
                // The original exception is kept as the inner exception, and only its message is
                // copied into the wrapper text.
                throw new Exception($"User import error: {e.Message}", e);
            }
        }

        private async Task<ImportDirectoryAccessGroupResult> ImportGroupsAsync()
        {
            var result = new ImportDirectoryAccessGroupResult();

            var ldapGroups = _provider.GetGroups();
            // Returned counts every group the provider gave, including names that end up as
            // duplicates or are left unchanged.
            result.Returned = ldapGroups.Count();

            var groups = await DbObject<SecurityGroup>.SelectAsync().ConfigureAwait(false);
            foreach (var lg in ldapGroups)
            {
                // Name matching uses ordinal ==, so "Admins" and "admins" are treated as different
                // groups.
                var dbg = groups.FirstOrDefault(g => g.Name == lg.Name);
                if (dbg != null)
                {
                    // A same-named group that is not synced belongs to the application, so it is
                    // reported and left alone. An existing synced group needs no change, because
                    // the name is its only imported field.
                    if (!dbg.IsSyncWithDomainGroup) 
                        result.DuplicateNames.Add(lg.Name);
                }
                else
                {
                    // Example: the directory holds {A, B} and the database holds A (synced), C
                    // (synced) and D (not synced). B is added, C is deleted, and A and D stay,
                    // giving Added 1 and Deleted 1.
                    var group = new SecurityGroup
                    {
                        Id = Guid.NewGuid(),
                        Name = lg.Name,
                        IsSyncWithDomainGroup = true
                    };
                    await group.ApplyAsync().ConfigureAwait(false);
                    result.Added++;
                }
            }

            //DELETING
            var domainGroups = groups
                .Where(g => g.IsSyncWithDomainGroup && !ldapGroups.Any(lg => lg.Name == g.Name))
                .ToArray();

            result.Deleted = domainGroups.Count();

            // Candidates come from the snapshot taken before the loop, so groups added in this
            // pass are never deleted in the same run.
            await DbObject<SecurityGroup>.DeleteEntitiesAsync(domainGroups.Select(c => (DbObject<SecurityGroup>)c).ToList()).ConfigureAwait(false);

            return result;
        }

        private async Task<ImportDirectoryAccessUserResult> ImportUsersAsync()
        {
            var result = new ImportDirectoryAccessUserResult();

            var ldapUsers = _provider.GetUsers();
            result.Returned = ldapUsers.Count();

            var users = await DbObject<SecurityUser>.SelectAsync().ConfigureAwait(false);
            var groups = await DbObject<SecurityGroup>.SelectAsync().ConfigureAwait(false);
            var credentials = await DbObject<SecurityCredential>.SelectAsync().ConfigureAwait(false);

            // If the RTL setting is missing or not a boolean, TryParse leaves defaultRTL false,
            // and new users get IsRTL false.
            bool.TryParse(TorveLioRuntime.GetSettingValue("RTL"), out var defaultRTL);
        
            foreach (var lu in ldapUsers)
            {
                // The login lookup ignores the authentication type. If the login already belongs
                // to a local user (one with no ExternalId), the directory user is skipped and
                // reported, and nothing is created or linked for it.
                var domainCredential = credentials.FirstOrDefault(x => x.Login == lu.Login);
                if (domainCredential != null && users.FirstOrDefault(u =>
                        u.Id == domainCredential.SecurityUserId && string.IsNullOrWhiteSpace(u.ExternalId)) != null)
                {
                    result.DuplicateCredentials.Add(lu.Login);
                    continue;
                }

                var user = users.FirstOrDefault(u => u.ExternalId == lu.Uid);
                if (user != null)
                {
                    // Tracking starts only when Name or Email differs, so an unchanged user is not
                    // written.
                    if (user.Name != lu.Name || user.Email != lu.Email)
                    {
                        user.StartTracking();
                        user.Name = lu.Name;
                        user.Email = lu.Email;
                        await user.ApplyAsync().ConfigureAwait(false);
                    }

                    // First throws if a linked user has no Domain credential, which rolls back the
                    // whole import.
                    var credential =
                        credentials.First(c => c.SecurityUserId == user.Id && c.AuthenticationType == (int)AuthenticationType.Domain);
                    // A login renamed in the directory is copied onto the existing Domain
                    // credential instead of creating a second credential.
                    if (credential.Login != lu.Login)
                    {
                        credential.StartTracking();
                        credential.Login = lu.Login;
                        await credential.ApplyAsync().ConfigureAwait(false);
                    }

                    var userGroups = await SecurityGroupToSecurityUser.SelectByUser(user.Id).ConfigureAwait(false);

                    // Existing links are compared by group name here, so directory groups the user
                    // already belongs to are not linked twice.
                    var validGroups = lu.Groups
                        .Where(g => !userGroups.Any(sg => sg.SecurityGroupName == g));
                    foreach (var groupNameToAdd in validGroups)
                    {
                        // Directory group names with no matching synced group in the database are
                        // skipped without being counted.
                        var dbGroup = groups.FirstOrDefault(g => g.Name == groupNameToAdd && g.IsSyncWithDomainGroup);
                        if (dbGroup != null)
                        {
                            var sg = new SecurityGroupToSecurityUser
                            {
                                Id = Guid.NewGuid(),
                                SecurityUserId = user.Id,
                                SecurityGroupId = dbGroup.Id
                            };
                            await sg.ApplyAsync().ConfigureAwait(false);
                        }
                    }

                    //check deleted groups presence in user
                    await DbObject<SecurityGroupToSecurityUser>.DeleteEntitiesAsync(
                        userGroups
                            .Where(gu =>
                            {
                                // A link is removed only when its group is synced and no longer
                                // listed for the user. Links to non-synced groups, or to groups
                                // missing from the snapshot, are kept.
                                var group = groups.FirstOrDefault(g => g.Id == gu.SecurityGroupId);
                                return group != null && group.IsSyncWithDomainGroup && !lu.Groups.Contains(group.Name);
                            })
                            .Select(c => (DbObject<SecurityGroupToSecurityUser>)c)
                            .ToList()).ConfigureAwait(false);

                    // Updated counts every matched user, whether or not any field or link actually
                    // changed.
                    result.Updated += 1;
                }
                else
                {
                    // New users are created unlocked. The user, its Domain credential and its
                    // group links are written in that order, so each later row refers to an id
                    // already saved.
                    user = new SecurityUser()
                    {
                        Id = Guid.NewGuid(),
                        ExternalId = lu.Uid,
                        Email = lu.Email,
                        Name = lu.Name,
                        IsRTL = defaultRTL
                    };

                    await user.ApplyAsync().ConfigureAwait(false);

                    var credential = new SecurityCredential
                    {
                        AuthenticationType = (byte)AuthenticationType.Domain,
                        Login = lu.Login,
                        SecurityUserId = user.Id,
                        Id = Guid.NewGuid()
                    };

                    await credential.ApplyAsync().ConfigureAwait(false);

                    // Links are collected into a list and applied in one batch. If none of the
                    // names match a synced group, the batch is empty.
                    if (lu.Groups.Count() > 0)
                    {
                        await DbObject<SecurityGroupToSecurityUser>.ApplyAsync(lu.Groups.Aggregate(
                            new System.Collections.Generic.List<SecurityGroupToSecurityUser>(),
                            (list, groupName) =>
                            {
                                var group = groups.FirstOrDefault(g => g.Name == groupName && g.IsSyncWithDomainGroup);
                                if (group != null)
                                {
                                    var sg = new SecurityGroupToSecurityUser
                                    {
                                        Id = Guid.NewGuid(),
                                        SecurityGroupId = group.Id,
                                        SecurityUserId = user.Id
                                    };
                                    list.Add(sg);
                                }

                                return list;
                            }).Select(x => (DbObject<SecurityGroupToSecurityUser>)x).ToArray()).ConfigureAwait(false);
                    }

                    result.Added += 1;
                }
            }

            //LOCKING
            var usersToLock = users
                .Where(u => !string.IsNullOrWhiteSpace(u.ExternalId) && !u.IsLocked &&
                            !ldapUsers.Any(lu => lu.Uid == u.ExternalId)).ToArray();
            // Only users with an ExternalId are locked, and only if they are not locked already
            // and their ExternalId matches no directory Uid. Users created in this run are not in
            // the snapshot. Local users, and users skipped for duplicate credentials, have no
            // ExternalId and are never locked. The update branch above never clears IsLocked.
            result.Locked = usersToLock.Count();
            foreach (var u in usersToLock)
            {
                u.StartTracking();
                u.IsLocked = true;
                await u.ApplyAsync().ConfigureAwait(false);
            }

            return result;
        }
    }
}
