/*
 * Encrypts and decrypts bytes and strings with AES. The key and IV either come from the caller as
 * hex text or are kept as registry values under HKEY_LOCAL_MACHINE. Stored values are hex strings
 * protected with DPAPI at machine scope and Base64-encoded, and each is generated and written the
 * first time it is missing. Each constructor sets key and IV before building one encryptor and one
 * decryptor, which every later Encrypt and Decrypt call reuses.
 */
using System;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace LMANHelper
{
    /// <summary>
    /// AES Şifreleme ve Çözme Sınıfı
    /// </summary>
    public class Security
    {

        ICryptoTransform encryptor;
        ICryptoTransform decryptor;
        String Root = @"HKEY_LOCAL_MACHINE\";
        String LMANRegKeyName = @"SOFTWARE\Calvenex\LMAN";
        String KeyRegValueName = @"Key";
        String IVRegValueName = @"IV";
        AesManaged aes = new AesManaged();


        public Security()
        {
            // When the value was missing, ReadKeyFromRegedit has already set aes.Key through
            // GenerateKey, so this assignment writes the same bytes back.
            aes.Key = Helper.GetStringToBytes(ReadKeyFromRegedit());
            aes.IV = Helper.GetStringToBytes(ReadIVFromRegedit());

            encryptor = aes.CreateEncryptor();
            decryptor = aes.CreateDecryptor();

        }



        /// <summary>
        /// Leaves the registry untouched. The key must decode to 16, 24 or 32 bytes and the IV to
        /// 16 bytes, or the aes setters throw.
        /// </summary>
        public Security(string key, string iv)
        {

            aes.Key = Helper.GetStringToBytes(key);
            aes.IV = Helper.GetStringToBytes(iv);

            encryptor = aes.CreateEncryptor();
            decryptor = aes.CreateDecryptor();




        }



        /// <summary>
        /// Encodes the text as UTF-16 (Encoding.Unicode) before encrypting and returns Base64.
        /// Null, empty or whitespace-only input gives "" without encrypting.
        /// </summary>
        public string EncryptStr(string unencrypted)
        {
            if (!string.IsNullOrWhiteSpace(unencrypted))
            {

                Byte[] decryptedBytes = System.Text.Encoding.Unicode.GetBytes(unencrypted);

                string encrypted = Convert.ToBase64String(Encrypt(decryptedBytes));
                return encrypted;
            }
            else
                return "";
        }


        /// <summary>
        /// Reverses EncryptStr, so the ciphertext must come from UTF-16 text under the same key and
        /// IV. Invalid Base64 throws out of this method.
        /// </summary>
        public string DecryptStr(string encrypted)
        {
            if (!string.IsNullOrWhiteSpace(encrypted))
            {

                Byte[] encryptedBytes = Convert.FromBase64String(encrypted);

                string decrypted = System.Text.Encoding.Unicode.GetString(Decrypt(encryptedBytes));

                return decrypted;
            }
            else
                return "";


        }




        public byte[] Encrypt(byte[] buffer)
        {
            return Transform(buffer, encryptor);
        }



        public byte[] Decrypt(byte[] buffer)
        {
            return Transform(buffer, decryptor);
        }




        /// <summary>
        /// Disposing the CryptoStream before ToArray flushes the final padded block into the
        /// MemoryStream. Errors such as bad padding on decrypt are logged and give null.
        /// </summary>
        protected byte[] Transform(byte[] buffer, ICryptoTransform transform)
        {
            try
            {
                System.IO.MemoryStream stream = new System.IO.MemoryStream();
                using (CryptoStream cs = new CryptoStream(stream, transform, CryptoStreamMode.Write))
                {
                    cs.Write(buffer, 0, buffer.Length);
                }
                return stream.ToArray();
            }
            catch (Exception ex)
            {

                Helper.LogIt(ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Registry.GetValue returns null when the key or the value is missing, and that case leads
        /// to generating a new key. The stored text is Base64 DPAPI data whose plain form is the
        /// hex key.
        /// </summary>
        public string ReadKeyFromRegedit()
        {
            String value;
            if (Registry.GetValue(Root + LMANRegKeyName, KeyRegValueName, null) != null)
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(LMANRegKeyName))
                    value = key.GetValue(KeyRegValueName).ToString();
                return DecryptFileString(value);
            }
            else
            {

                // The newly generated key is returned and also stays in aes.Key.
                RegistryKey key = Registry.LocalMachine.CreateSubKey(LMANRegKeyName);
                aes.GenerateKey();
                String keystr = Helper.GetBytesToString(aes.Key);


                key.SetValue(KeyRegValueName, EncryptFileString(keystr));
                key.Close();


                return keystr;
            }
        }

        public string ReadIVFromRegedit()
        {
            String value;
            if (Registry.GetValue(Root + LMANRegKeyName, IVRegValueName, null) != null)
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(LMANRegKeyName))
                    value = key.GetValue(IVRegValueName).ToString();
                return DecryptFileString(value);
            }
            else
            {

                RegistryKey key = Registry.LocalMachine.CreateSubKey(LMANRegKeyName);
                aes.GenerateIV();
                String keyIV = Helper.GetBytesToString(aes.IV);


                key.SetValue(IVRegValueName, EncryptFileString(keyIV));
                key.Close();


                return keyIV;
            }
        }



        /// <summary>
        /// LocalMachine scope lets any account on this computer unprotect the value, but no other
        /// computer can.
        /// </summary>
        public string EncryptFileString(string text)
        {
            return Convert.ToBase64String(ProtectedData.Protect(System.Text.Encoding.Unicode.GetBytes(text), null, DataProtectionScope.LocalMachine));
        }


        public string DecryptFileString(string text)
        {
            return System.Text.Encoding.Unicode.GetString(ProtectedData.Unprotect(Convert.FromBase64String(text), null, DataProtectionScope.LocalMachine));
        }


    }
}
