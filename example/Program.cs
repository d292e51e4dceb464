// The example host: does the part of the platform's host that the security module needs.
using System;
using System.Threading.Tasks;
using ExternalProviderStandIn;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using RenvoVio.TorveLio.Core;
using RenvoVio.TorveLio.Core.Metadata;
using RenvoVio.TorveLio.Core.Metadata.DbObjects;
using RenvoVio.TorveLio.Core.Security;
using RenvoVio.TorveLio.Core.Utils;
using RenvoVio.TorveLio.Security;
using RenvoVio.TorveLio.Security.IdentityProvider;
using RenvoVio.TorveLio.Security.Providers;

var builder = WebApplication.CreateBuilder(args);
// Command-line settings override config.json.
builder.Configuration.AddJsonFile("config.json").AddCommandLine(args);
var configuration = builder.Configuration;
var services = builder.Services;

services.AddHttpContextAccessor();
services.AddControllers(options =>
{
    // Endpoint routing is off because the pipeline uses app.UseMvc, which throws while endpoint
    // routing is enabled.
    options.EnableEndpointRouting = false;
    options.Filters.Add(new AuthorizationFilter());
});
services.Configure<CookiePolicyOptions>(options =>
{
    // With an Unspecified minimum, the policy does not raise any cookie's SameSite; each cookie
    // written or deleted is instead passed to CheckSameSite with its options.
    options.MinimumSameSitePolicy = SameSiteMode.Unspecified;
    options.OnAppendCookie = c => AuthenticationHelpers.CheckSameSite(c.Context, c.CookieOptions);
    options.OnDeleteCookie = c => AuthenticationHelpers.CheckSameSite(c.Context, c.CookieOptions);
});

// Get returns null when config.json has no LDAPConf section, and then no LDAPConf is registered.
var ldapConf = configuration.GetSection("LDAPConf").Get<LDAPConf>();
if (ldapConf != null)
    services.AddSingleton(ldapConf);

// GetValue<bool> gives false for a missing key, so IdentityServer mode is the default.
var cookieMode = configuration.GetValue<bool>("ObsoleteCookieProvider");
if (cookieMode)
{
    // Cookie mode uses one "Cookies" scheme, and unauthenticated challenges redirect to
    // /account/login.
    services.AddAuthentication("Cookies").AddCookie("Cookies", o => o.LoginPath = "/account/login");
    services.AddAuthorization();
    services.AddSingleton<ISecurityProvider, SecurityProvider>();
}
else
{
    // The logger comes from its own factory because the app's logging services are not built yet
    // at this point.
    var logger = LoggerFactory.Create(l => l.AddConsole()).CreateLogger("Security");
    services.ConfigureIdentityServer(configuration, builder.Environment, logger);
    services.AddAuthentication().AddScheme<AuthenticationSchemeOptions, ExternalProviderHandler>("example", "Example login", null);
    services.AddSingleton<ISecurityProvider, DefaultSecurityProvider>();
}

var app = builder.Build();
TorveLioRuntime.Settings = configuration;
// The provider is resolved only after Build, and both static values are set before Seed and before
// any request is served.
TorveLioRuntime.Security = app.Services.GetRequiredService<ISecurityProvider>();
await Seed();

// The handler writes only the exception's message as the body, under the 500 status that the
// middleware sets.
app.UseExceptionHandler(e => e.Run(c => c.Response.WriteAsync(c.Features.Get<IExceptionHandlerFeature>().Error.Message)));
// The cookie policy goes ahead of authentication so that sign-in cookies pass through
// CheckSameSite.
app.UseCookiePolicy();
// UseIdentityServer adds the authentication middleware itself, so only one of the two is needed.
if (cookieMode)
    app.UseAuthentication();
else
    app.UseIdentityServer();
app.UseMvc();
app.Run();

// Seeds four users, two grants to Managers and two forms. In the grant check, Orders/Read holds
// for manager, whose role is Managers. It fails for clerk, who has no roles. A pair with no grant
// at all, such as Orders/Write, gives the caller's default.
static async Task Seed()
{
    await User("manager", "manager-pass", SecurityCredential.AuthType.Classic, false, u =>
    {
        u.RoleNames.Add("Managers");
        u.Email = "manager@example.org";
        u.Timezone = "Europe/Berlin";
    });
    await User("clerk", "clerk-pass", SecurityCredential.AuthType.Classic, false, _ => { });
    await User("locked", "locked-pass", SecurityCredential.AuthType.Classic, true, _ => { });
    await User("CORP\\dave", null, SecurityCredential.AuthType.AD, false, _ => { });

    await SecurityPermission.ApplyAsync(
        new SecurityPermission { Id = Guid.NewGuid(), RoleName = "Managers", GroupCode = "Orders", PermissionCode = "Read" },
        new SecurityPermission { Id = Guid.NewGuid(), RoleName = "Managers", GroupCode = "ExportOrders", PermissionCode = "Execute" });

    TorveLioRuntime.Metadata.Forms.Add(new Form { Name = "Orders", SecurityGroup = "Orders" });
    TorveLioRuntime.Metadata.Forms.Add(new Form { Name = "Welcome", IsAnonymous = true });
}

// fill runs before ApplyAsync so its changes are stored with the row. The credential's login is
// the user name.
static async Task User(string login, string password, byte authenticationType, bool locked, Action<SecurityUser> fill)
{
    var user = new SecurityUser { Id = Guid.NewGuid(), Name = login, IsLocked = locked };
    fill(user);
    await user.ApplyAsync();

    // Each credential gets a fresh GUID salt, so equal passwords hash differently. A null
    // password, as for the AD user, leaves both salt and hash null.
    var salt = Guid.NewGuid().ToString();
    await new SecurityCredential
    {
        Id = Guid.NewGuid(),
        Login = login,
        SecurityUserId = user.Id,
        AuthenticationType = authenticationType,
        PasswordSalt = password == null ? null : salt,
        PasswordHash = password == null ? null : HashHelper.GenerateStringHash(password, salt)
    }.ApplyAsync();
}
