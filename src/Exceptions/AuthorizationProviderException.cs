/*
 * Exception subclass that only forwards a message to the base Exception.
 */
using System;

namespace RenvoVio.TorveLio.Security.Exceptions
{
    public class AuthorizationProviderException : Exception
    {
        public AuthorizationProviderException(string message) : base(message)
        {
            
        }
    }
}
