/*
 * Contract for an asynchronous callback step that returns a string.
 */
using System.Threading.Tasks;

namespace RenvoVio.TorveLio.Security.OpenIdConnect
{
    public interface IExternalLogonService
    {
        Task<string> Callback();
    }
}
