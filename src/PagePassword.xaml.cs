/*
 * Asks for the account password, saves it to the account settings along with the remember choice,
 * then hands control back through retryCallback.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Utility;


namespace OutlookSync
{
	/// <summary>
	/// PagePassword.xaml 的互動邏輯
	/// </summary>
	public partial class PagePassword : Page
	{
		public retryCallback retryCallback;

		public PagePassword()
		{
			this.InitializeComponent();
		}

		private void btnOK_Click(object sender, RoutedEventArgs e)
		{
            // Empty input is ignored: nothing is saved and the callback is not called.
            if (string.IsNullOrEmpty(pbPasswd.Password))
            {
                return;
            }

			Settings.account.sPassword = pbPasswd.Password;			
			Settings.account.bRememberPass = checkRememberPass.IsChecked == true;
			// The settings are saved before the callback, so the retry sees the new password.
			Settings.save(Settings.type.ACCOUNT);

			retryCallback?.Invoke(sender, e);
		}

		private void Page_Loaded(object sender, RoutedEventArgs e)
		{
			// The retry label's placeholder is filled with 0.
			this.txtRetryInfo.Text = string.Format(TryFindResource("labelRetryStr") as string, 0);
			this.checkRememberPass.IsChecked = Settings.account.bRememberPass;
		}

		private void Page_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Enter)
			{
				// Enter reuses the OK handler with null event args, and those nulls are passed on
				// to retryCallback.
				btnOK_Click(btnOK, null);
			}
		}
	}
}
