using Microsoft.AspNetCore.Http;

public static class AuthenticationHelpers
{
    /// <summary>
    /// Falls back to SameSite=Unspecified for a SameSite=None cookie when the request is not HTTPS or the user agent is known to mishandle SameSite=None.
    /// </summary>
    public static void CheckSameSite(HttpContext httpContext, CookieOptions options)
    {
        // Only SameSite=None cookies are rewritten; Lax, Strict and Unspecified pass through
        // unchanged.
        if (options.SameSite != SameSiteMode.None)
        {
            return;
        }

        var userAgent = httpContext.Request.Headers["User-Agent"].ToString();
        // None is kept only when both hold: the request is HTTPS and the user agent is not in the
        // known-bad list.
        if (httpContext.Request.IsHttps && !DisallowsSameSiteNone(userAgent))
        {
            return;
        }

        options.SameSite = SameSiteMode.Unspecified;
    }

    /// <summary>
    /// Plain substring checks on the raw User-Agent header; an empty header matches nothing and
    /// returns false.
    /// </summary>
    public static bool DisallowsSameSiteNone(string userAgent)
    {
        if (userAgent.Contains("CPU iPhone OS 12") ||
            userAgent.Contains("iPad; CPU OS 12"))
        {
            return true;
        }

        if (userAgent.Contains("Macintosh; Intel Mac OS X 10_14") &&
            userAgent.Contains("Version/") &&
            userAgent.Contains("Safari"))
        {
            return true;
        }

        // Matches every Chrome 50-69 version string, since "Chrome/5" and "Chrome/6" are prefixes
        // of them.
        if (userAgent.Contains("Chrome/5") ||
            userAgent.Contains("Chrome/6"))
        {
            return true;
        }

        return false;
    }
}
