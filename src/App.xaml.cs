using System.Windows;

namespace evranex
{
    /// <summary>
    /// The program: starts the main window on the UI thread.
    /// </summary>
    public partial class App : Application
    {
    }
}
