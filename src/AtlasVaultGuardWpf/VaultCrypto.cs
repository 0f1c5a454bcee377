/*
 * Encrypts and decrypts single files with AES-256-CBC, deriving a key per file from the password
 * with PBKDF2 and a fresh 16-byte salt. The salt and IV are written as a 32-byte header that
 * Decrypt reads back in the same order. Both methods catch every exception and return false.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace AtlasVaultGuardWpf
{
    /// <summary>
    /// AES-256-CBC file encryption/decryption.
    /// Encrypted file format: [16 bytes salt][16 bytes IV][encrypted data]
    /// </summary>
    public static class VaultCrypto
    {
        /// <summary>
        /// FolderEngine uses this count for its password and recovery hashes, so changing it breaks
        /// existing hashes and .flk files alike.
        /// </summary>
        internal const int Iter = 1000;

        public static bool Encrypt(string src, string dst, string pw)
        {
            try
            {
                // A new salt per file means the same password yields a different key for every
                // file.
                byte[] salt = new byte[16];
                using (var rng = new RNGCryptoServiceProvider()) rng.GetBytes(salt);
                byte[] key;
                using (var pbkdf2 = new Rfc2898DeriveBytes(pw, salt, Iter)) key = pbkdf2.GetBytes(32);

                using (var aes = new AesCryptoServiceProvider())
                {
                    aes.KeySize = 256; aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7;
                    aes.Key = key; aes.GenerateIV();
                    // The whole source file is read into memory before encryption.
                    byte[] data = File.ReadAllBytes(src);
                    using (var fout = new FileStream(dst, FileMode.Create, FileAccess.Write))
                    using (var cs = new CryptoStream(fout, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        // The salt and IV go straight to fout ahead of the ciphertext; disposing
                        // cs writes the final padded block.
                        fout.Write(salt, 0, 16);
                        fout.Write(aes.IV, 0, 16);
                        cs.Write(data, 0, data.Length);
                    }
                }
                return true;
            }
            catch { return false; }
        }

        public static bool Decrypt(string src, string dst, string pw)
        {
            try
            {
                using (var fin = new FileStream(src, FileMode.Open, FileAccess.Read))
                {
                    // The remaining bytes after the two 16-byte header fields are ciphertext, read
                    // through cs.
                    byte[] salt = new byte[16]; fin.Read(salt, 0, 16);
                    byte[] iv = new byte[16]; fin.Read(iv, 0, 16);
                    byte[] key;
                    using (var pbkdf2 = new Rfc2898DeriveBytes(pw, salt, Iter)) key = pbkdf2.GetBytes(32);

                    using (var aes = new AesCryptoServiceProvider())
                    {
                        aes.Key = key; aes.IV = iv;
                        aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7;
                        using (var cs = new CryptoStream(fin, aes.CreateDecryptor(), CryptoStreamMode.Read))
                        using (var fout = new FileStream(dst, FileMode.Create, FileAccess.Write))
                            cs.CopyTo(fout);
                    }
                }
                return true;
            }
            catch
            {
                // Removes any partial output so a failed decrypt leaves no truncated file behind.
                try { if (File.Exists(dst)) File.Delete(dst); } catch { }
                return false;
            }
        }
    }
}
