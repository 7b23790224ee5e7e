using System;
using System.Security.Cryptography;
using System.Text;

namespace ToolControlDatabase
{
    /// <summary>
    /// Password hashes: PBKDF2 of the text with the salt, as Base64.
    /// </summary>
    public static class SaltedHasher
    {
        /// <summary>
        /// The salt clients hash an employee's password with before it is stored (Service_Config's
        /// legacy import does the same); the stored hash is that hash salted again per employee.
        /// </summary>
        public const string PasswordSalt = "<password-salt>";

        private const int Iterations = 10000;
        private const int HashBytes = 32;

        public static string GetHash(string text, string salt)
        {
            using (var sha = SHA256.Create())
            using (var pbkdf2 = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(text), sha.ComputeHash(Encoding.UTF8.GetBytes(salt)), Iterations))
            {
                return Convert.ToBase64String(pbkdf2.GetBytes(HashBytes));
            }
        }

        /// <summary>
        /// The text has the form GetHash gives (not a password typed by someone).
        /// </summary>
        public static bool IsHash(string text)
        {
            if (text == null || text.Length != (HashBytes + 2) / 3 * 4)
            {
                return false;
            }
            try
            {
                return Convert.FromBase64String(text).Length == HashBytes;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        public static string NewSalt()
        {
            var bytes = new byte[16];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }
            return Convert.ToBase64String(bytes);
        }
    }

    /// <summary>
    /// The devices' service (maintenance) access is kept as "salt:hash" of its password.
    /// </summary>
    public static class DeviceServiceAccessHelper
    {
        public static string GetSaltAndHash(string password)
        {
            var salt = SaltedHasher.NewSalt();
            return salt + ":" + SaltedHasher.GetHash(password, salt);
        }

        public static bool IsSaltAndHash(string access)
        {
            var parts = access?.Split(':');
            return parts?.Length == 2 && parts[0].Length > 0 && SaltedHasher.IsHash(parts[1]);
        }
    }
}
