/*
 * Plain data holder for a group, carrying only a mutable name.
 */
namespace RenvoVio.TorveLio.Security.IdentityProvider
{
    public class Group
    {
        public string Name { get; set; }
    }
}
