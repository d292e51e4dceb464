/*
 * Contract for a source that yields collections of users and groups.
 */
using System.Collections.Generic;

namespace RenvoVio.TorveLio.Security.IdentityProvider
{
    public interface IIdentityDataProvider
    {
        IEnumerable<User> GetUsers();
        IEnumerable<Group> GetGroups();
    }
}
