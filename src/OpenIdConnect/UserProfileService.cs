/*
 * Supplies IdentityServer4 with profile claims and active status for a subject, finding the user
 * by the GUID in the subject id claim. Both methods throw when that claim is missing, and
 * Guid.Parse throws on a non-GUID value. Claims come from the stored user's id, name, roles and
 * optional contact fields.
 */
using IdentityModel;
using IdentityServer4.Extensions;
using IdentityServer4.Models;
using IdentityServer4.Services;
using RenvoVio.TorveLio.Core.Metadata.DbObjects;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using RenvoVio.TorveLio.Core.ORM;

namespace RenvoVio.TorveLio.Security.OpenIdConnect
{
    public class UserProfileService : IProfileService
    {
        public async Task GetProfileDataAsync(ProfileDataRequestContext context)
        {
            var sub = context.Subject?.GetSubjectId();
            if (sub == null) throw new Exception("No sub claim present");
            var user = await SecurityUser.SelectByKey(Guid.Parse(sub));

            // An unknown user adds no claims instead of failing the request.
            if (user != null)
            {
                var claims = GetUserClaims(user);
                // AddRequestedClaims keeps only the claim types the client requested and drops the
                // rest.
                context.AddRequestedClaims(claims);
            }
        }

        public async Task IsActiveAsync(IsActiveContext context)
        {
            var sub = context.Subject?.GetSubjectId();
            if (sub == null)
                throw new Exception("No subject Id claim present");

            var user = await SecurityUser.SelectByKey(Guid.Parse(sub)).ConfigureAwait(false);

            // Missing and locked users are both reported as inactive.
            context.IsActive = user != null && !user.IsLocked;
        }

        private IEnumerable<Claim> GetUserClaims(SecurityUser user)
        {
            // Name feeds two claim types, and each role becomes its own claim, so two roles give
            // two role claims.
            var claims = new List<Claim>
            {
                new Claim(JwtClaimTypes.Subject, user.Id.ToString()),
                new Claim(JwtClaimTypes.PreferredUserName, user.Name),
                new Claim(JwtClaimTypes.Name, user.Name),
            }.Concat(user.Roles.Value.Select(r=>new Claim(JwtClaimTypes.Role, r))).ToList();

            // Optional fields are added only when non-null, since Claim rejects a null value.
            if (user.Email != null)
                claims.Add(new Claim(JwtClaimTypes.Email, user.Email));
            if (user.Timezone != null)
                claims.Add(new Claim(JwtClaimTypes.ZoneInfo, user.Timezone));
            if (user.Localization != null)
                claims.Add(new Claim(JwtClaimTypes.Locale, user.Localization));

            return claims;
        }
    }
}
