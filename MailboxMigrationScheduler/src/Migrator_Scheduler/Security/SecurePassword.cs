/*
 * Encrypts and decrypts strings with Rijndael in CBC mode, producing and accepting Base64 text.
 * Both methods rebuild the same key and IV from constants: PasswordDeriveBytes stretches the
 * passphrase with the salt using SHA1 over 3 iterations, and the key is the first 192 / 8 = 24
 * bytes. A value from Encrypt can be read back only while every one of these constants is
 * identical in both methods.
 */
using System.Security.Cryptography;
using System.Text;

// ReSharper disable once CheckNamespace
namespace Migrator_Scheduler.Security
{
    public class SecurePassword
    {
        public string Encrypt(string plainText)
        {
            var passPhrase = "PASSPHRASE_PLACEHOLDER";
            var saltValue = "SALT_PLACEHOLDER";
            var hashAlgorithm = "SHA1";
            var passwordIterations = 3;
            // In ASCII this must give exactly 16 bytes, the Rijndael block size, or
            // CreateEncryptor throws.
            var initVector = "PLACEHOLDER_IV16";
            var keySize = 192;
            var initVectorBytes = Encoding.ASCII.GetBytes(initVector);
            var saltValueBytes = Encoding.ASCII.GetBytes(saltValue);
            var plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            var password = new PasswordDeriveBytes(passPhrase, saltValueBytes, hashAlgorithm, passwordIterations);
            var keyBytes = password.GetBytes(keySize / 8);
            var symmetricKey = new RijndaelManaged { Mode = CipherMode.CBC };
            var encryptor = symmetricKey.CreateEncryptor(keyBytes, initVectorBytes);
            var memoryStream = new System.IO.MemoryStream();
            var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write);
            cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
            // Writes the final padded block; with the default PKCS7 padding even an empty input
            // yields one 16-byte block, which is 24 Base64 characters.
            cryptoStream.FlushFinalBlock();
            var cipherTextBytes = memoryStream.ToArray();
            memoryStream.Close();
            cryptoStream.Close();
            return System.Convert.ToBase64String(cipherTextBytes);
        }

        public string Decrypt(string cipherText)
        {
            var passPhrase = "PASSPHRASE_PLACEHOLDER";
            var saltValue = "SALT_PLACEHOLDER";
            var hashAlgorithm = "SHA1";
            var passwordIterations = 3;
            var initVector = "PLACEHOLDER_IV16";
            var keySize = 192;
            var initVectorBytes = Encoding.ASCII.GetBytes(initVector);
            var saltValueBytes = Encoding.ASCII.GetBytes(saltValue);
            // Throws FormatException if the input is not valid Base64.
            var cipherTextBytes = System.Convert.FromBase64String(cipherText);
            var password = new PasswordDeriveBytes(passPhrase, saltValueBytes, hashAlgorithm, passwordIterations);
            var keyBytes = password.GetBytes(keySize / 8);
            var symmetricKey = new RijndaelManaged { Mode = CipherMode.CBC };
            var decryptor = symmetricKey.CreateDecryptor(keyBytes, initVectorBytes);
            var memoryStream = new System.IO.MemoryStream(cipherTextBytes);
            var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read);
            // Plaintext is never longer than its ciphertext, so this buffer is big enough, and
            // decryptedByteCount gives the length without padding.
            var plainTextBytes = new byte[cipherTextBytes.Length];
            var decryptedByteCount = cryptoStream.Read(plainTextBytes, 0, plainTextBytes.Length);
            memoryStream.Close();
            cryptoStream.Close();
            return Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount);
        }
    }
}
