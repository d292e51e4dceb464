/*
 * Contract that asynchronously turns an external provider name, its user id and its claims into a
 * SecurityUser.
 */
using RenvoVio.TorveLio.Core.Metadata.DbObjects;
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading.Tasks;

namespace RenvoVio.TorveLio.Security.OpenIdConnect
{
    public interface IExternalCredentialsProcessor
    {
        Task<SecurityUser> UserFromCredentialsAsync(string provider, string userId, IEnumerable<Claim> claims);
    }
}
