namespace OutlookSync
{
    /// <summary>
    /// The startup state machine of MainWindow. Init is the default, so the first worker run starts
    /// on it; InitRDOError shows the error page, whose retry reruns the startup.
    /// </summary>
    public enum RunningStatus
    {
        Init = 0,
        InitRDOError,
        SettingAccount,
        SettingPassword,
        SettingSync,
        Sync
    }
}
