/*
 * Hash helpers that turn MD5, SHA-256 or SHA-512 digests of a string's UTF-8 bytes into Base64 or
 * upper-case hex, plus password-based symmetric encryption of byte arrays. Encrypt and Decrypt
 * derive the key and IV the same way from the password and a Base64 salt, so a decryption only
 * restores the data when it is given the same password and salt that were used to encrypt it.
 * GenerateBase64Salt produces such a salt. Failures in salt generation, encryption and decryption
 * are rethrown as a plain Exception with the original error as the inner exception.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

#nullable enable
namespace Telbenix.Utility
{
    public static class Cryptography
    {
        #region 솔鑒잿맡寧濾

        /// <summary>
        /// The salt is the SHA-256 digest of a fresh GUID, so it is always 32 bytes, which is 44
        /// Base64 characters.
        /// </summary>
        public static string GenerateBase64Salt()
        {
            try
            {
                // The "N" format gives 32 hex digits with no hyphens.
                string saltString = Guid.NewGuid().ToString("N");
                byte[] salt = Encoding.UTF8.GetBytes(saltString);

                using SHA256 hashAlgorithm = SHA256.Create();
                return Convert.ToBase64String(hashAlgorithm.ComputeHash(salt));
            }
            catch (Exception ex)
            {
                throw new Exception("failed to generate base64 salt", ex);
            }
        }

        public static string GetMD5ToBase64String(string data)
        {
            // An MD5 digest is 16 bytes, so the result is 24 Base64 characters. The hex variants
            // go through ToHexString and give two upper-case characters per byte, for example 32
            // for MD5 and 64 for SHA-256.
            return Convert.ToBase64String(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(data)));
        }

        public static string GetMD5ToHexString(string data)
        {
            return ToHexString(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(data)));
        }

        public static string GetSHA256ToBase64String(string data)
        {
            return Convert.ToBase64String(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(data)));
        }

        public static string GetSHA256ToHexString(string data)
        {
            return ToHexString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(data)));
        }

        public static string GetSHA512ToBase64String(string data)
        {
            return Convert.ToBase64String(SHA512.Create().ComputeHash(Encoding.UTF8.GetBytes(data)));
        }

        public static string GetSHA512ToHexString(string data)
        {
            return ToHexString(SHA512.Create().ComputeHash(Encoding.UTF8.GetBytes(data)));
        }

        public static byte[] Encrypt(byte[] data, string password, string base64Salt)
        {
            try
            {
                using RijndaelManaged rm = new();
                // The derivation uses this constructor's default iteration count and hash, and
                // Decrypt must build it the same way to get matching bytes.
                Rfc2898DeriveBytes pdb = new(password, Convert.FromBase64String(base64Salt));


                // RijndaelManaged defaults to a 256-bit key and a 128-bit block, so this takes the
                // first 32 derived bytes for the key and the next 16 for the IV. Decrypt must
                // request them in the same order because GetBytes reads consecutive bytes.
                rm.Key = pdb.GetBytes(rm.KeySize / 8);
                rm.IV = pdb.GetBytes(rm.BlockSize / 8);

                ICryptoTransform cryptoTransform = rm.CreateEncryptor(rm.Key, rm.IV);
                using MemoryStream memoryStream = new();
                using CryptoStream cryptoStream = new CryptoStream(memoryStream, cryptoTransform, CryptoStreamMode.Write);
                using BinaryWriter writer = new BinaryWriter(cryptoStream);

                cryptoStream.Write(data, 0, data.Length);
                // Writes the padded final block. Without this call the output would lack its last
                // bytes.
                cryptoStream.FlushFinalBlock();

                return memoryStream.ToArray();
            }
            catch (Exception ex)
            {
                throw new Exception("failed to encrypt", ex);
            }
        }

        public static byte[] Decrypt(byte[] data, string password, string base64Salt)
        {
            try
            {
                Rfc2898DeriveBytes pdb = new(password, Convert.FromBase64String(base64Salt));

                using RijndaelManaged rm = new();
                // Same key-then-IV order as Encrypt, which yields the same key and IV for the same
                // password and salt.
                rm.Key = pdb.GetBytes(rm.KeySize / 8);
                rm.IV = pdb.GetBytes(rm.BlockSize / 8);

                ICryptoTransform cryptoTransform = rm.CreateDecryptor(rm.Key, rm.IV);
                using MemoryStream memoryStream = new MemoryStream(data);
                using CryptoStream cryptoStream = new CryptoStream(memoryStream, cryptoTransform, CryptoStreamMode.Read);
                using MemoryStream outputMemoryStream = new MemoryStream();

                // Reading through the CryptoStream decrypts the data and strips the padding. A
                // wrong password or salt typically fails here with a padding error, which is
                // wrapped below.
                cryptoStream.CopyTo(outputMemoryStream);

                return outputMemoryStream.ToArray();
            }
            catch (Exception ex)
            {
                throw new Exception("failed to decrypt", ex);
            }
        }

        public static string ToHexString(byte[] data)
        {
            // A null array gives an empty string instead of throwing.
            if (data == null)
            {
                return string.Empty;
            }

            StringBuilder sb = new();

            foreach (var raw in data)
            {
                // Each byte becomes two lower-case hex digits, for example 10 becomes "0a", and
                // the whole string is upper-cased at the end to "0A".
                sb.Append(string.Format("{0:x02}", raw));
            }

            return sb.ToString().ToUpper();
        }

        #endregion
    }
}
