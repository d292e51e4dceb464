/*
 * Exception subclass whose one constructor passes its message to Exception.
 */
using System;

namespace RenvoVio.TorveLio.Security.Exceptions
{
    public class RoleProviderException: Exception
    {
        public RoleProviderException(string message) : base(message)
        {
        }

    }
}
