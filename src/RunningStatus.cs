namespace OutlookSync
{
    /// <summary>
    /// The startup state machine of MainWindow. Init is the default, so the first worker run starts
    /// on it; UnknownError is InitRDOError under another name, so an unknown failure shows the error
    /// page and its retry reruns the startup.
    /// </summary>
    public enum RunningStatus
    {
        Init = 0,
        InitRDOError,
        UnknownError = InitRDOError,
        SettingAccount,
        SettingPassword,
        SettingSync,
        Sync
    }
}
