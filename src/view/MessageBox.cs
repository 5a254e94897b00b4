namespace evranex.com.magic.view
{
    /// <summary>Buttons of the program's message box (same values as WPF's).</summary>
    public enum MessageBoxButton
    {
        OK = 0,
        YesNo = 4
    }

    /// <summary>The program's message box: a WPF message box with the application's name as caption.</summary>
    public static class MessageBox
    {
        /// <summary>Shows the text with the buttons (call on the UI thread) and returns the button clicked.</summary>
        public static System.Windows.MessageBoxResult Show(string strText, MessageBoxButton objButton)
        {
            return System.Windows.MessageBox.Show(strText, config.Config.ApplicationName, (System.Windows.MessageBoxButton)objButton);
        }
    }
}
