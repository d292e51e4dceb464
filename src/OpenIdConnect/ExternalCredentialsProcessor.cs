/*
 * Maps claims from an external provider to JWT claim names and makes sure a name claim exists. It
 * then finds a local SecurityUser by email, or creates and saves a new one, and saves a new
 * external SecurityCredential that links the provider's user id to that user. Because the lookup
 * is by email, a provider login whose email matches an existing user is attached to that user.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using IdentityModel;
using RenvoVio.TorveLio.Core;
using RenvoVio.TorveLio.Core.Metadata.DbObjects;
using RenvoVio.TorveLio.Core.ORM;

namespace RenvoVio.TorveLio.Security.OpenIdConnect
{
    public class ExternalCredentialsProcessor : IExternalCredentialsProcessor
    {
        public async Task<SecurityUser> UserFromCredentialsAsync(string provider, string userId, IEnumerable<Claim> claims)
        {
            var claimsForFilter = new List<Claim>();

            foreach (var claim in claims)
            {
                // ClaimTypes.Name is checked before the outbound map, so it becomes
                // JwtClaimTypes.Name whatever the map would give it.
                if (claim.Type == ClaimTypes.Name)
                {
                    claimsForFilter.Add(new Claim(JwtClaimTypes.Name, claim.Value));
                }
                else if (JwtSecurityTokenHandler.DefaultOutboundClaimTypeMap.ContainsKey(claim.Type))
                {
                    claimsForFilter.Add(new Claim(JwtSecurityTokenHandler.DefaultOutboundClaimTypeMap[claim.Type], claim.Value));
                }
                else if (claim.Type == ClaimTypes.Email)
                {
                    claimsForFilter.Add(new Claim(JwtClaimTypes.Email, claim.Value));
                }
                else
                {
                    // Claims with no known mapping are passed through unchanged.
                    claimsForFilter.Add(claim);
                }
            }

            // Builds a name when none came from the provider: given "Ann" and family "Lee" gives
            // "Ann Lee", and one of them alone gives just that part. With neither, no name claim
            // is added and the new user's Name stays null.
            if (!claimsForFilter.Any(x=>x.Type == JwtClaimTypes.Name))
            {
                //Fix IdentityServer4 constraint for name claim
                var firstName = claimsForFilter.FirstOrDefault(x=>x.Type == JwtClaimTypes.GivenName)?.Value;
                var lastName = claimsForFilter.FirstOrDefault(x=>x.Type == JwtClaimTypes.FamilyName)?.Value;

                if (firstName != null && lastName != null)
                {
                    claimsForFilter.Add(new Claim(JwtClaimTypes.Name, firstName + " " + lastName));
                } else if (firstName != null)
                {
                    claimsForFilter.Add(new Claim(JwtClaimTypes.Name, firstName));
                }else if(lastName != null)
                {
                    claimsForFilter.Add(new Claim(JwtClaimTypes.Name, lastName));   
                }
            }
            
            var name = claimsForFilter.FirstOrDefault(c=>c.Type == JwtClaimTypes.Name)?.Value;
            var email = claimsForFilter.FirstOrDefault(c => c.Type == JwtClaimTypes.Email)?.Value;

            SecurityUser user = null;

            // Only a non-blank email triggers a lookup. If several users share the email, the
            // first returned is used.
            if (!string.IsNullOrWhiteSpace(email))
            {
                var users = await DbObject<SecurityUser>.SelectAsync(Filter.And.Equal(email, nameof(SecurityUser.Email)))
                    .ConfigureAwait(false);
                user = users.FirstOrDefault();
            }

            if (user == null)
            {
                // TryParse leaves rtl false when the setting is missing or not a boolean.
                bool.TryParse(TorveLioRuntime.GetSettingValue("RTL"), out var rtl);
                
                user = new SecurityUser
                {
                    Id = Guid.NewGuid(),
                    Email = email,
                    Name = name,
                    IsRTL = rtl
                };

                await user.ApplyAsync().ConfigureAwait(false);
            }

            // Runs for a found user as well as a new one, and each call saves a new credential
            // row.
            await (new SecurityCredential
            {
                AuthenticationType = (byte)AuthenticationType.External,
                Login = userId,
                SecurityUserId = user.Id,
                Id = Guid.NewGuid(),
                ExternalProviderName = provider
            }).ApplyAsync().ConfigureAwait(false);

            return user;
        }
    }
}
