/*
 * Serves the security provider over HTTP under /account, handing every action to
 * TorveLioRuntime.Security, which Program.cs sets after the app is built and before it runs. Each
 * result is written as JSON. External sign-in takes two steps. External challenges the named
 * scheme and carries the caller's returnUrl along. The provider then sends the browser to
 * ExternalCallback, which redirects to the URL the logon service returns. Import is the only
 * action without AllowAnonymous, so the class's Authorize applies to it alone.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using RenvoVio.TorveLio.Core;
using RenvoVio.TorveLio.Security.OpenIdConnect;

/// <summary>
/// One action a job of the security module.
/// </summary>
[Authorize]
[Route("account")]
public class AccountController : Controller
{
    [AllowAnonymous]
    [Route("login")]
    public async Task<IActionResult> Login([FromForm] string login, [FromForm] string password, [FromForm] bool remember)
    {
        // The user is signed in only when validation succeeds, and the answer is the bool itself.
        // A wrong password therefore gives a JSON false, not a challenge or an error status.
        var valid = await TorveLioRuntime.Security.ValidateUserByLoginAsync(login, password);
        if (valid)
            await TorveLioRuntime.Security.SignInAsync(login, remember);
        return Json(valid);
    }

    [AllowAnonymous]
    [Route("logoff")]
    public async Task<IActionResult> Logoff()
    {
        await TorveLioRuntime.Security.SignOutAsync();
        // True is written once SignOutAsync completes; an exception from it goes to the host's
        // exception handler instead.
        return Json(true);
    }

    [AllowAnonymous]
    [HttpGet("user")]
    public async Task<IActionResult> CurrentUser() => Json(await TorveLioRuntime.Security.GetCurrentUserAsync());

    [AllowAnonymous]
    [HttpGet("form")]
    public async Task<IActionResult> FormPermission(string name, string permission) =>
        Json(await TorveLioRuntime.Security.CheckFormPermissionAsync(name, permission));

    [AllowAnonymous]
    [HttpGet("codeaction")]
    public async Task<IActionResult> CodeActionPermission(string name, bool defaultIfPermissionNotExists) =>
        Json(await TorveLioRuntime.Security.CheckCodeActionPermissionAsync(name, defaultIfPermissionNotExists));

    [HttpPost("import")]
    public async Task<IActionResult> Import() => Json(await TorveLioRuntime.Security.ImportDirectoryAccessAsync());

    [AllowAnonymous]
    [HttpGet("providers")]
    public async Task<IActionResult> Providers() => Json(await TorveLioRuntime.Security.GetExternalProvidersAsync());

    [AllowAnonymous]
    [HttpGet("external")]
    public IActionResult External(string provider, string returnUrl)
    {
        var properties = new AuthenticationProperties { RedirectUri = "/account/externalcallback" };
        properties.Items["returnUrl"] = returnUrl;
        // The provider string is taken as an authentication scheme name, such as "example" in
        // Program.cs. A name with no registered handler makes the challenge throw.
        return Challenge(properties, provider);
    }

    [AllowAnonymous]
    [HttpGet("externalcallback")]
    public async Task<IActionResult> ExternalCallback([FromServices] IExternalLogonService externalLogon) =>
        Redirect(await externalLogon.Callback());
}
