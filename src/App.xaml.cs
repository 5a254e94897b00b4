using System;
using System.Windows;
using evranex.com.magic.config;
using evranex.com.magic.vm;

namespace evranex
{
    /// <summary>
    /// The program: starts the main window on the UI thread.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>Builds the view models on the UI thread, shows the window bound to them, then logs in (stored session or login screen).</summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            MainViewModel objMain = MainViewModel.Instance;
            // A read-only start shows the stored library at once (MainViewModel asks the server for no key then): the stored key decrypts it.
            if (Config.ReadOnlyMode)
                SecurityVM.Instance.GetMasterKey();
            LoginVM.Instance.ExitApplicationEvent += OnExitApplication;
            AppUpgrade.Instance.ExitApplicationEvent += OnExitApplication;
            evranex.MainWindow objWindow = new evranex.MainWindow { DataContext = objMain };
            MainWindow = objWindow;
            objWindow.Show();
            objMain.CheckPersistentLogIn();
        }

        /// <summary>ExitApplicationEvent (login, app upgrade): ends the program.</summary>
        private void OnExitApplication(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(Shutdown));
        }
    }
}
