using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using evranex.com.magic.config;
using evranex.com.magic.vo;
using ViewMessageBox = evranex.com.magic.view.MessageBox;
using ViewMessageBoxButton = evranex.com.magic.view.MessageBoxButton;

namespace evranex.com.utils
{
    /// <summary>Session data of the signed-in user and small helpers (strings, files, hashing, encryption, messages).</summary>
    public static class CommonUtil
    {
        #region Session Data

        /// <summary>True while the program runs from the saved (persistent) log-in.</summary>
        public static bool _bPersistentLogIn;
        /// <summary>Whether the persistent log-in file may be written.</summary>
        public static bool _bSavePersistentLogInInfo;

        // Server replies (JSON) kept for the persistent log-in file and offline use.
        public static string _strDeviceConfigInfo;
        public static string _strTenantConfigInfo;
        public static string _strUserDetails;
        public static string _strExternalLinkInfo;
        /// <summary>The user's product ids, comma separated.</summary>
        public static string _strProducts;
        public static string _strNotificationsResponse;
        public static string _strAssessmentAssignmentCountResponse;

        // Sign-in provider replies.
        public static string _strCleverResponseData;
        public static string _strTCMCleverResponseData;
        public static string _strDRAROVOCleverResponseData;
        public static string _strSalesForceSSOResponseData;
        public static string _strGoogleResponseData;
        public static string _strGarletixResponseData;
        public static string _strTallySSOResponseData;
        public static string _strClassLinkResponseData;

        /// <summary>The internal browser's allowed URLs.</summary>
        public static WhiteListURLVO WhiteListURLVO;

        /// <summary>True when the view models run in a designer.</summary>
        public static bool DesignMode;
        /// <summary>Managed id of the UI thread.</summary>
        public static int mainThreadId;

        #endregion

        #region Strings

        /// <summary>Runs objAction through objContext (the context of the thread that started the work) when there is one, else here.</summary>
        public static void RunOn(SynchronizationContext objContext, Action objAction)
        {
            // Post is asynchronous: the action runs later on the context's thread and the caller
            // does not wait. Without a context the action runs synchronously on the calling
            // thread.
            if (objContext != null)
                objContext.Post(p => objAction(), null);
            else
                objAction();
        }

        /// <summary>Joins the parts.</summary>
        public static string ConcatenateString(params string[] arrParts)
        {
            return string.Concat(arrParts);
        }

        /// <summary>Encodes the text for a URL query or form field.</summary>
        public static string UrlEncode(string strText)
        {
            // Spaces become "+": "a b&c" gives "a+b%26c".
            return WebUtility.UrlEncode(strText);
        }

        /// <summary>Local time as "yyyy/MM/dd HH:mm:ss.fff", which sorts as text (recent-first order).</summary>
        public static string GetCurrentDateTime()
        {
            // Invariant culture keeps "/" and ":" from being replaced by local separators. The
            // fixed-width fields make text order match time order.
            return DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        }

        /// <summary>File name "&lt;prefix&gt;_&lt;user&gt;_&lt;yyyyMMddHHmmss&gt;&lt;extension&gt;".</summary>
        public static string CreateFileName(string strPrefix, string strUserName, string strExtension)
        {
            // Resolution is one second, so two calls within the same second for the same user give
            // the same name.
            return strPrefix + "_" + strUserName + "_" + DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + strExtension;
        }

        /// <summary>"XP" on Windows XP, otherwise the operating system's version string.</summary>
        public static string GetWindowsName()
        {
            OperatingSystem objOS = Environment.OSVersion;
            // Major version 5 covers 5.0, 5.1 and 5.2, and all of them report "XP".
            return objOS.Platform == PlatformID.Win32NT && objOS.Version.Major == 5 ? "XP" : objOS.VersionString;
        }

        #endregion

        #region Files

        /// <summary>Creates the folder (and its parents) if missing.</summary>
        public static void createDirectory(string strPath)
        {
            Directory.CreateDirectory(strPath);
        }

        /// <summary>Path of the same file name in the system's temporary folder.</summary>
        public static string GetTempFilePath(string strFilePath)
        {
            // Only the file name is kept, so files with the same name from different folders map
            // to the same temp path.
            return Path.Combine(Path.GetTempPath(), Path.GetFileName(strFilePath));
        }

        /// <summary>MD5 of the file's bytes as lower-case hex.</summary>
        public static string CalculateMd5OfFile(string strFilePath)
        {
            using (MD5 objMd5 = MD5.Create())
            using (FileStream objStream = File.OpenRead(strFilePath))
            {
                // 16 hash bytes give 32 hex characters.
                return ToHex(objMd5.ComputeHash(objStream));
            }
        }

        /// <summary>MD5 (lower-case hex) over every file below the folder in ordinal order of its relative path ('/' separated): the path's UTF-8 bytes, then the file's bytes. "" when the folder is missing.</summary>
        public static string CalculateMd5ForFolder(string strFolder)
        {
            if (!Directory.Exists(strFolder))
                return string.Empty;

            // Trailing separators are trimmed so the cut below removes exactly the root plus one
            // separator. With root "C:\data", the file "C:\data\a\b.txt" is named "a/b.txt".
            string strRoot = Path.GetFullPath(strFolder).TrimEnd('\\', '/');
            // Ordinal order and '/' separators make the hash independent of enumeration order,
            // culture and the separator character.
            var lstFiles = Directory.GetFiles(strRoot, "*", SearchOption.AllDirectories)
                .Select(f => new { Path = f, Name = f.Substring(strRoot.Length + 1).Replace('\\', '/') })
                .OrderBy(f => f.Name, StringComparer.Ordinal);

            using (MD5 objMd5 = MD5.Create())
            {
                foreach (var objFile in lstFiles)
                {
                    // The relative path is hashed before the content, so renaming a file or moving
                    // bytes between files changes the hash.
                    byte[] arrName = Encoding.UTF8.GetBytes(objFile.Name);
                    objMd5.TransformBlock(arrName, 0, arrName.Length, null, 0);
                    // Each file is read whole into memory.
                    byte[] arrData = File.ReadAllBytes(objFile.Path);
                    objMd5.TransformBlock(arrData, 0, arrData.Length, null, 0);
                }
                // The empty final block completes the hash; Hash cannot be read before it. An
                // existing empty folder gives the MD5 of no input, not "".
                objMd5.TransformFinalBlock(new byte[0], 0, 0);
                return ToHex(objMd5.Hash);
            }
        }

        private static string ToHex(byte[] arrBytes)
        {
            return BitConverter.ToString(arrBytes).Replace("-", "").ToLowerInvariant();
        }

        #endregion

        #region Encryption

        /// <summary>AES-256-CBC (PKCS7) of the UTF-8 text as Base64; key = SHA-256 of the key text, IV = MD5 of the IV text.</summary>
        public static string EncryptString(string strText, string strKey, string strIV)
        {
            using (Aes objAes = CreateAes(strKey, strIV))
            using (ICryptoTransform objEncryptor = objAes.CreateEncryptor())
            {
                byte[] arrPlain = Encoding.UTF8.GetBytes(strText);
                return Convert.ToBase64String(objEncryptor.TransformFinalBlock(arrPlain, 0, arrPlain.Length));
            }
        }

        /// <summary>Reverses EncryptString with the same key and IV texts; throws on a wrong key or damaged text.</summary>
        public static string DecryptString(string strText, string strKey, string strIV)
        {
            using (Aes objAes = CreateAes(strKey, strIV))
            using (ICryptoTransform objDecryptor = objAes.CreateDecryptor())
            {
                // Trim tolerates surrounding whitespace and line breaks. Bad Base64 throws
                // FormatException, and a wrong key usually fails on the padding.
                byte[] arrCipher = Convert.FromBase64String(strText.Trim());
                return Encoding.UTF8.GetString(objDecryptor.TransformFinalBlock(arrCipher, 0, arrCipher.Length));
            }
        }

        private static Aes CreateAes(string strKey, string strIV)
        {
            Aes objAes = Aes.Create();
            using (SHA256 objSha = SHA256.Create())
                objAes.Key = objSha.ComputeHash(Encoding.UTF8.GetBytes(strKey));
            using (MD5 objMd5 = MD5.Create())
                objAes.IV = objMd5.ComputeHash(Encoding.UTF8.GetBytes(strIV));
            // Encrypt and decrypt must use the same mode and padding, so both are set here rather
            // than left to defaults.
            objAes.Mode = CipherMode.CBC;
            objAes.Padding = PaddingMode.PKCS7;
            return objAes;
        }

        #endregion

        #region Messages

        /// <summary>Shows the message with an OK button on the UI thread; failures (no WPF application) are logged.</summary>
        public static void ShowMessage(string strMessage)
        {
            try
            {
                ShowOnUIThread(strMessage, ViewMessageBoxButton.OK, null, null, null);
            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(Config.LogFile, "CommonUtil :: ShowMessage() " + strMessage + " ::: " + ex.Message, ex.StackTrace, Config.WriteLog);
            }
        }

        /// <summary>Shows the message with the buttons on the UI thread, and runs the action of the button clicked (Yes/OK, No, Cancel) there.</summary>
        public static void ShowMessage(string strMessage, System.Windows.MessageBoxButton objButton, Action objOnYes, Action objOnNo, Action objOnCancel)
        {
            try
            {
                // The cast keeps the numeric value, so the view's button values must match WPF's
                // MessageBoxButton values.
                ShowOnUIThread(strMessage, (ViewMessageBoxButton)objButton, objOnYes, objOnNo, objOnCancel);
            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(Config.LogFile, "CommonUtil :: ShowMessage() " + strMessage + " ::: " + ex.Message, ex.StackTrace, Config.WriteLog);
            }
        }

        private static void ShowOnUIThread(string strMessage, ViewMessageBoxButton objButton, Action objOnYes, Action objOnNo, Action objOnCancel)
        {
            // Invoke blocks until the box is closed and the chosen action has run. Without a WPF
            // application Current is null and the call throws, which the callers log.
            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                // OK and Yes both run objOnYes. Any other result, such as None, runs nothing.
                switch (ViewMessageBox.Show(strMessage, objButton))
                {
                    case System.Windows.MessageBoxResult.OK:
                    case System.Windows.MessageBoxResult.Yes:
                        objOnYes?.Invoke();
                        break;
                    case System.Windows.MessageBoxResult.No:
                        objOnNo?.Invoke();
                        break;
                    case System.Windows.MessageBoxResult.Cancel:
                        objOnCancel?.Invoke();
                        break;
                }
            }));
        }

        #endregion
    }
}
