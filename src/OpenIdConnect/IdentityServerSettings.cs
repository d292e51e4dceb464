/*
 * Holds the certificate file and password plus the browser and mobile redirect host lists used for
 * IdentityServer.
 */
namespace RenvoVio.TorveLio.Security.OpenIdConnect
{
    public class IdentityServerSettings
    {
        public string CertificateFile { get; set; }

        public string CertificatePassword { get; set; }
        
        public string[] RedirectHosts { get; set; }
        
        public string[] RedirectHostsMobile { get; set; }
    }
}
