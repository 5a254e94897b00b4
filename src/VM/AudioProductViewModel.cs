/*
 * Runs after a product archive is unzipped: it decrypts the product's mp3 with the product key,
 * converts it to ogg, re-encrypts that ogg beside it and deletes the plain intermediates. It then
 * hands off to the base unzip handling.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

using evranex.com.magic.vo;
using evranex.com.utils;
using evranex.com.magic.config;

namespace evranex.com.magic.vm
{
    public class AudioProductViewModel : ProductViewModel
    {
        public AudioProductViewModel(Product objProduct) : base(objProduct)
        {
           
        }

        protected override void OnUnzipComplete()
        {
           
            // All four paths share one prefix; with ID 42 it is ProductLocalFilePath + "42\42", so
            // the decrypted copy is "42\42_decoded.mp3".
            StringBuilder filePathBuilder = new StringBuilder();
            filePathBuilder.Append(Config.ProductLocalFilePath);
            filePathBuilder.Append(ID);
            filePathBuilder.Append("\\");
            filePathBuilder.Append(ID);

            string encryptedMp3File = filePathBuilder.ToString() + CommonUtil.ConcatenateString(".", "mp3");
            string decryptedMP3 = filePathBuilder.ToString() + "_decoded.mp3";
            string decodedOggFile = filePathBuilder.ToString() + "_decoded.ogg";            
            string encryptedOggFile = filePathBuilder.ToString() + CommonUtil.ConcatenateString(".", "ogg");

            bool bDecrypted = false;
            try
            {
                SecurityVM.Instance.ContentSecurer.DeccryptFile(encryptedMp3File, decryptedMP3, Key);
                bDecrypted = true;
            }
            catch (Exception ex)
            {
                // This removes any partial plain output; File.Delete does not throw when the file
                // is absent.
                File.Delete(decryptedMP3);
                HandleException.ExceptionLogging(Config.LogFile, "AudioProductViewModel :: OnUnzipComplete() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }

            // Conversion runs only after a successful decryption and only when no decoded ogg is
            // already on disk.
            if (bDecrypted && !File.Exists(decodedOggFile))
            {                
                Mp3ToOggConverter.Convert(decryptedMP3, decodedOggFile);
                
                try
                {
                    // An encryption failure is only logged, so the cleanup below still runs.
                    SecurityVM.Instance.ContentSecurer.EncryptFile(decodedOggFile, encryptedOggFile, Key);                    
                }
                catch (Exception ex)
                {
                    HandleException.ExceptionLogging(Config.LogFile, "AudioProductViewModel :: OnUnzipComplete() " + ex.Message, ex.StackTrace, Config.WriteLog);
                }

                File.Delete(decryptedMP3);
                File.Delete(decodedOggFile);                
            }

           
            // Base handling runs whether or not decryption or conversion succeeded.
            base.OnUnzipComplete();
        }
    }
}
