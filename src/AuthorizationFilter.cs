/*
 * Redirects a request to the login page when its controller action carries an authorize filter and
 * no allow-anonymous filter, and the request principal is authenticated but the runtime security
 * layer reports no current user. In every other case the filter leaves context.Result unset, so
 * the pipeline continues.
 */
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Authorization;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using RenvoVio.TorveLio.Core;

namespace RenvoVio.TorveLio.Security
{
    public class AuthorizationFilter : IAuthorizationFilter
    {
        public void OnAuthorization(AuthorizationFilterContext context)
        {
            // Actions that are not controller actions skip the check entirely.
            if (context.ActionDescriptor is ControllerActionDescriptor descriptor)
            {
                var controllerHasAuthorizeFilter = descriptor.FilterDescriptors.Any(c => c.Filter is AuthorizeFilter);

                if (controllerHasAuthorizeFilter)
                {
                    var controllerHasAllowAnonymousFilter = descriptor.FilterDescriptors.Any(c => c.Filter is AllowAnonymousFilter);

                    if (
                        !controllerHasAllowAnonymousFilter
                        &&
                        context.HttpContext.User.Identity != null
                        &&
                        context.HttpContext.User.Identity.IsAuthenticated
                        &&
                        TorveLioRuntime.Security.CurrentUser == null
                    )
                    {
                        // ReturnUrl is built from the request path alone, so the query string is
                        // not carried back after login.
                        context.Result = new RedirectResult($"/account/login?ReturnUrl={context.HttpContext.Request.Path}");
                    }
                }
            }
        }
    }
}
