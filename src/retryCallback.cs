using System.Windows;

namespace OutlookSync
{
    /// <summary>
    /// What the error and password pages run when the user retries.
    /// </summary>
    public delegate void retryCallback(object sender, RoutedEventArgs e);
}
