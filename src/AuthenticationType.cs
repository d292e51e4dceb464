/*
 * Three authentication kinds stored in one byte; Generic is zero.
 */
namespace RenvoVio.TorveLio.Security
{
    public enum AuthenticationType : byte
    {
        Generic,
        Domain,
        External,
    }
}
