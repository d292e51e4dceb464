/*
 * Exception subclass whose single constructor forwards a message to Exception.
 */
using System;

namespace RenvoVio.TorveLio.Security.Exceptions
{
    public class NoLdapConfingException : Exception
    {
        public NoLdapConfingException(string message) : base(message)
        {

        }
    }
}
