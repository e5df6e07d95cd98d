/*
 * Shows an error text taken from msg and, when OK is pressed, calls retryCallback if one is set.
 */
using System.Windows;
using System.Windows.Controls;

namespace OutlookSync
{
    /// <summary>
    /// pageError.xaml 的互動邏輯
    /// </summary>
    public partial class PageError : Page
    {
        public retryCallback retryCallback;
        public string msg = "";

        public PageError()
        {
            InitializeComponent();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // msg is copied only when the page loads, so it must be set before then; later changes
            // are not shown.
            this.tbErrMsg.Text = msg;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            retryCallback?.Invoke(sender, e);
        }
    }
}
