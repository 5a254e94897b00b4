// Stand-in for the MP3-to-Ogg Vorbis converter the audio products use: no served package encodes Ogg Vorbis.
// It does not convert: it copies the source bytes to the target, so that the audio-product extraction path runs on.
using System.IO;

namespace evranex.com.utils
{
    /// <summary>
    /// Stand-in converter: copies the MP3 bytes to the target file (no Ogg encoding).
    /// </summary>
    public static class Mp3ToOggConverter
    {
        /// <summary>
        /// Copies strSource to strTarget when the source exists.
        /// </summary>
        public static void Convert(string strSource, string strTarget)
        {
            if (File.Exists(strSource))
                File.Copy(strSource, strTarget, true);
        }
    }
}
