// Stand-in for the maker's installer of a newer Magic (Installer\installer.exe in the upgrade package), which cannot be had:
// AppUpgrade starts it and exits the program; this says what it stands for and where it was started from, and ends.
using System;

namespace evranex.stubs
{
    /// <summary>The upgrade package's installer.</summary>
    public static class Installer
    {
        /// <summary>Prints its place and ends (exit code 0): nothing is installed.</summary>
        public static int Main(string[] args)
        {
            Console.WriteLine("Magic installer (stand-in) started from " + AppDomain.CurrentDomain.BaseDirectory + ": nothing to install.");
            return 0;
        }
    }
}
