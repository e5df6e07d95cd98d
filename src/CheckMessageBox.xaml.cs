/*
 * A modal dialog with a message, a checkbox and an OK button. The static show method builds it,
 * blocks until it closes, then returns the checkbox state. That state is a nullable bool because
 * it is read straight from IsChecked.
 */
using System.Windows;

namespace OutlookSync
{
    /// <summary>
    /// CheckMessageBox.xaml 的互動邏輯
    /// </summary>
    public partial class CheckMessageBox : Window
    {
        public bool? bCheck {
            get { return chkContent.IsChecked; }
        }

        public CheckMessageBox(string sContent, string sCaption, string sTitle = "")
        {
            InitializeComponent();

            btnOK.Click += btnOK_Click;
            tbContent.Text = sContent;
            chkContent.Content = sCaption;
            Title = sTitle;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        public static bool? show(string sContent, string sCaption, string sTitle = "")
        {
            CheckMessageBox message = new CheckMessageBox(sContent, sCaption, sTitle);
            message.ShowDialog();
            // The checkbox state is read whichever way the dialog closed, so closing the window
            // without pressing OK still reports it.
            return message.bCheck;
        }
    }
}
