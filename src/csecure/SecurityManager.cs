using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

using evranex.com.magic.enums;

namespace csecure.com.security
{
    /// <summary>AES (256-bit, CBC, random IV in front of the cipher text) for the master key, product metadata and content files.</summary>
    public class SecurityManager
    {
        #region Fields

        /// <summary>Key that protects the master key where it is stored (Crypto table).</summary>
        private const string APP_KEY = "evranex.magic.csecure.master-key-store";

        /// <summary>Master key in plain text; null or empty means metadata is kept unencrypted.</summary>
        private string _strMasterKey;

        #endregion

        #region Constructor

        /// <summary>Creates the securer for the application's security type (AES is the only one).</summary>
        public SecurityManager(ApplicationSecurityType eSecurityType)
        {
        }

        #endregion

        #region Master key

        /// <summary>Sets the master key; bEncoded tells that strKey is in the stored form EncryptKey returns.</summary>
        public void SetMasterKey(string strKey, bool bEncoded)
        {
            _strMasterKey = bEncoded && !string.IsNullOrEmpty(strKey) ? Decrypt(strKey, APP_KEY) : strKey;
        }

        /// <summary>True when the plain key strKey is the master key in use (null and empty are the same: no key).</summary>
        public bool IsKeySameAsMasterKey(string strKey)
        {
            return (strKey ?? "") == (_strMasterKey ?? "");
        }

        /// <summary>The stored form of a plain master key (null stays null).</summary>
        public string EncryptKey(string strKey)
        {
            return strKey == null ? null : Encrypt(strKey, APP_KEY);
        }

        #endregion

        #region Metadata

        /// <summary>Encrypts a metadata value with the master key; without a master key the value is kept as it is.</summary>
        public string EncryptString(string strData)
        {
            return string.IsNullOrEmpty(_strMasterKey) ? (strData ?? "") : Encrypt(strData ?? "", _strMasterKey);
        }

        /// <summary>Decrypts a metadata value EncryptString made; an empty value stays empty.</summary>
        public string DecryptString(string strData)
        {
            return string.IsNullOrEmpty(_strMasterKey) || string.IsNullOrEmpty(strData) ? (strData ?? "") : Decrypt(strData, _strMasterKey);
        }

        #endregion

        #region Files

        /// <summary>Encrypts strSource into strTarget with the product key; a product without key is copied as it is.</summary>
        public void EncryptFile(string strSource, string strTarget, string strKey)
        {
            if (string.IsNullOrEmpty(strKey))
            {
                File.Copy(strSource, strTarget, true);
                return;
            }

            using (Aes objAes = CreateAes(strKey))
            using (FileStream objInput = File.OpenRead(strSource))
            using (FileStream objOutput = File.Create(strTarget))
            {
                objOutput.Write(objAes.IV, 0, objAes.IV.Length);
                using (CryptoStream objCrypto = new CryptoStream(objOutput, objAes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    objInput.CopyTo(objCrypto);
                }
            }
        }

        /// <summary>Decrypts strSource (made by EncryptFile or the server) into strTarget with the product key.</summary>
        public void DeccryptFile(string strSource, string strTarget, string strKey)
        {
            if (string.IsNullOrEmpty(strKey))
            {
                File.Copy(strSource, strTarget, true);
                return;
            }

            using (Aes objAes = CreateAes(strKey))
            using (FileStream objInput = File.OpenRead(strSource))
            {
                objAes.IV = ReadIV(objInput);
                using (CryptoStream objCrypto = new CryptoStream(objInput, objAes.CreateDecryptor(), CryptoStreamMode.Read))
                using (FileStream objOutput = File.Create(strTarget))
                {
                    objCrypto.CopyTo(objOutput);
                }
            }
        }

        #endregion

        #region Helpers

        private static Aes CreateAes(string strKey)
        {
            Aes objAes = Aes.Create();
            using (SHA256 objSha = SHA256.Create())
            {
                objAes.Key = objSha.ComputeHash(Encoding.UTF8.GetBytes(strKey));
            }
            return objAes;
        }

        private static byte[] ReadIV(Stream objStream)
        {
            byte[] arrIV = new byte[16];
            int iRead = 0, iCount;
            while (iRead < arrIV.Length && (iCount = objStream.Read(arrIV, iRead, arrIV.Length - iRead)) > 0)
                iRead += iCount;
            if (iRead < arrIV.Length)
                throw new CryptographicException("Encrypted data is too short.");
            return arrIV;
        }

        private static string Encrypt(string strData, string strKey)
        {
            using (Aes objAes = CreateAes(strKey))
            using (MemoryStream objOutput = new MemoryStream())
            {
                objOutput.Write(objAes.IV, 0, objAes.IV.Length);
                using (CryptoStream objCrypto = new CryptoStream(objOutput, objAes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    byte[] arrData = Encoding.UTF8.GetBytes(strData);
                    objCrypto.Write(arrData, 0, arrData.Length);
                }
                return Convert.ToBase64String(objOutput.ToArray());
            }
        }

        private static string Decrypt(string strData, string strKey)
        {
            using (Aes objAes = CreateAes(strKey))
            using (MemoryStream objInput = new MemoryStream(Convert.FromBase64String(strData)))
            {
                objAes.IV = ReadIV(objInput);
                using (CryptoStream objCrypto = new CryptoStream(objInput, objAes.CreateDecryptor(), CryptoStreamMode.Read))
                using (StreamReader objReader = new StreamReader(objCrypto, Encoding.UTF8))
                {
                    return objReader.ReadToEnd();
                }
            }
        }

        #endregion
    }
}
