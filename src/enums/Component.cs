namespace evranex.com.magic
{
    /// <summary>The main component ComponentViewManager shows, one at a time. (In evranex.com.magic: LoginVM imports System.ComponentModel too, whose Component would clash.)</summary>
    public enum Component
    {
        None,
        Library,
        InternalBrowser,
        MedhyaReader,
        PDF,
        Video,
        DocumentManager,
        LOCK_SCREEN,
        MyAccount,
        MyAccountRegistration
    }
}
