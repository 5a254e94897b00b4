// Stand-in for the webcam (a device): the view layer grabs a frame for the profile photo. This writes a fixed 32x32 PNG
// where it is asked to (MainWindow passes WebCamManager's upload file, Config.UserProfileImage\UserProfileImageToUpload.png).
using System;
using System.IO;

namespace evranex.stubs
{
    /// <summary>The webcam: grabs one frame as a PNG file.</summary>
    public static class WebCamFrame
    {
        private const string FRAME = "iVBORw0KGgoAAAANSUhEUgAAACAAAAAgCAIAAAD8GO2jAAAAKklEQVR42mOIqlhAU8QwasGoBaMWjFowasGoBaMWjFowasGoBaMWDBULAIHjyEz+H42xAAAAAElFTkSuQmCC";

        /// <summary>Writes the frame to strFilePath (its folder is created) and returns the path.</summary>
        public static string Grab(string strFilePath)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(strFilePath)));
            File.WriteAllBytes(strFilePath, Convert.FromBase64String(FRAME));
            return strFilePath;
        }
    }
}
