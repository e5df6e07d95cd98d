/*
 * Loading page whose only job is to show a message, settable through the constructor or sText,
 * under the animation defined in its XAML.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace OutlookSync
{
    /// <summary>
    /// PageLoading.xaml 的互動邏輯
    /// </summary>
    public partial class PageLoading : Page
    {

        /// <summary>
        /// Reads and writes the text block directly, so changes show at once.
        /// </summary>
        public string sText
        {
            get
            {
                return textBlock.Text;
            }
            set
            {
                textBlock.Text = value;
            }
        }

        public PageLoading()
        {
            InitializeComponent();
        }

        public PageLoading(string text)
        {
            InitializeComponent();
            sText = text;
        }
    }
}
