using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace BusyLightApplication.Utillies
{
    public class AesEncryptionUtility
    {
        private readonly byte[] aesKey;

        public AesEncryptionUtility()
        {
            // The key is made once and kept in the program's registry key, protected for this Windows user (DPAPI),
            // so that a later run can decrypt what this one stores and the registry alone doesn't give the password.
            var key = RegistryKeyUtility.SetRegistryKey();
            // The key is made only when the value is absent, so stored passwords keep decrypting;
            // deleting the value makes them unreadable.
            if (key.GetValue("aesKey") == null)
            {
                using (var aes = Aes.Create())
                {
                    key.SetValue("aesKey", Convert.ToBase64String(ProtectedData.Protect(aes.Key, null, DataProtectionScope.CurrentUser)));
                }
            }
            aesKey = ProtectedData.Unprotect(Convert.FromBase64String(key.GetValue("aesKey").ToString()), null, DataProtectionScope.CurrentUser);
        }

        public string EncryptPassword(string password)
        {
            // Aes.Create makes a fresh random IV on each call, so the same password encrypts
            // differently every time.
            using (var aes = Aes.Create())
            using (var encryptor = aes.CreateEncryptor(aesKey, aes.IV))
            {
                var plainBytes = Encoding.UTF8.GetBytes(password);
                var cipherBytes = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);
                // The 16-byte IV goes in front of the ciphertext. Example: "abc" pads to one
                // 16-byte block, plus the IV, giving 32 bytes, or 44 Base64 characters.
                return Convert.ToBase64String(aes.IV.Concat(cipherBytes).ToArray());
            }
        }

        public string DecryptPassword(string encryptedPassword)
        {
            var data = Convert.FromBase64String(encryptedPassword);
            using (var aes = Aes.Create())
            using (var decryptor = aes.CreateDecryptor(aesKey, data.Take(16).ToArray()))
            {
                // This throws if the input is shorter than 16 bytes or was made with another key.
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 16, data.Length - 16));
            }
        }
    }
}
