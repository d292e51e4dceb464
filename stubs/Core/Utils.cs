// Stand-in for the platform core's hashing and licensing (RenvoVio.TorveLio.Core Utils and License,
// the maker's own library, not here). No licence exists here and none can be made: the restrictions
// are always those of an unlicensed install.
using System;
using System.Security.Cryptography;
using System.Text;

namespace RenvoVio.TorveLio.Core.Utils
{
    public static class HashHelper
    {
        /// <summary>
        /// PBKDF2 (SHA-256, 10000 rounds) of the password with the salt, as Base64.
        /// </summary>
        public static string GenerateStringHash(string password, string salt) =>
            Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(password, Encoding.UTF8.GetBytes(salt), 10000, HashAlgorithmName.SHA256, 32));
    }
}

namespace RenvoVio.TorveLio.Core.License
{
    public static class Licensing
    {
        /// <summary>
        /// The restrictions of the install's licence; without one, their unlicensed defaults.
        /// </summary>
        public static T GetLicenseRestrictions<T>() where T : new() => new T();
    }

    public class TorveLioRestrictions
    {
        /// <summary>
        /// The user limit of an unlicensed install.
        /// </summary>
        public int MaxNumberOfUsers { get; } = 10;
    }

    public class LicenseException : Exception
    {
        public LicenseException(string restriction, int maximum, int count)
            : base($"The licence allows {maximum} {restriction}; there are {count}.")
        {
        }
    }
}
