/*
 * Runs the status migration off the UI thread as soon as the dialog loads, updates the bar from
 * its progress reports, and closes with its result.
 */
using Utility;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace OutlookSync
{
	/// <summary>
	/// ProgressDialog.xaml 的互動邏輯
	/// </summary>
	public partial class ProgressDialog : Window
	{
		public ProgressDialog()
		{
			this.InitializeComponent();
			this.Loaded += new RoutedEventHandler(this.ProgressDialog_Loaded);
		}

		private async void ProgressDialog_Loaded(object sender, RoutedEventArgs e)
		{
			// A Progress created on the UI thread posts each report back to that thread, which is
			// where the bar and text are set.
			IProgress<int> uiProgress = new Progress<int>(delegate (int percent)
			{
				this.pb.Value = percent;
				this.txtPercent.Text = string.Format("{0} %", percent);
			});

			bool result = await Task.Run(() => MigrationManager.Run(uiProgress));

			// Setting DialogResult closes the window and makes ShowDialog return the migration
			// result.
			DialogResult = result;
		}
	}
}
