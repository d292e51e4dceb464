/*
 * Checks how AuthenticationHelpers.CheckSameSite rewrites a cookie's SameSite mode based on the
 * request's scheme and user agent.
 */
using Microsoft.AspNetCore.Http;
using Xunit;

public class SameSiteTests
{
    /// <summary>
    /// Returns the mode left in the options after the helper ran, starting from the given mode.
    /// </summary>
    private static SameSiteMode Check(string scheme, string userAgent, SameSiteMode mode)
    {
        var context = new DefaultHttpContext();
        context.Request.Scheme = scheme;
        context.Request.Headers["User-Agent"] = userAgent;
        var options = new CookieOptions { SameSite = mode };
        AuthenticationHelpers.CheckSameSite(context, options);
        return options.SameSite;
    }

    [Fact]
    public void NoneIsKeptOnlyOverHttpsForAnOrdinaryUserAgent()
    {
        const string ordinary = "Mozilla/5.0 (X11; Linux x86_64) Chrome/120.0 Safari/537.36";
        Assert.Equal(SameSiteMode.None, Check("https", ordinary, SameSiteMode.None));
        // None becomes Unspecified over plain http, and also over https for an older mobile user
        // agent.
        Assert.Equal(SameSiteMode.Unspecified, Check("http", ordinary, SameSiteMode.None));
        Assert.Equal(SameSiteMode.Unspecified, Check("https", "Mozilla/5.0 (iPhone; CPU iPhone OS 12_0 like Mac OS X)", SameSiteMode.None));
        // Lax is left unchanged.
        Assert.Equal(SameSiteMode.Lax, Check("http", ordinary, SameSiteMode.Lax));
    }
}
