/*
 * A row showing one sync item's name, a percentage bar and, at the end, a result panel. Setting
 * Progress to exactly 100 switches to the success view; setting bErrorStatus to true switches to
 * the failure view. Both views set a coloured status text and icon, widen the text's right margin,
 * hide the sync panel and show the result panel.
 */
using Utility;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace OutlookSync
{
    public partial class progressText : UserControl
    {
        bool _error;
        int _progress;
        public SyncItem item;

        public progressText()
        {
            this.InitializeComponent();
            this._error = false;
            // The result panel stays hidden until one of the two end views is shown.
            this.stackResult.Visibility = Visibility.Collapsed;
        }

        public string Text
        {
            get
            {
                return this.tbText.Text;
            }
            set
            {
                this.tbText.Text = value;
            }
        }

        public int Progress
        {
            get
            {
                return this._progress;
            }
            set
            {
                this._progress = value;
                this.pbProgress.Value = this._progress;
                this.tbComment.Text = string.Format("{0}%", this._progress);

                // Only exactly 100 finishes: 99 just updates the bar and its percent text, and
                // values above 100 do not switch views.
                if (this._progress == 100)
                {
                    this.finishUI();
                }
            }
        }

        public bool bErrorStatus
        {
            get
            {
                return this._error;
            }
            set
            {
                this._error = value;

                // Setting false only stores the flag and does not undo a failure view that is
                // already shown.
                if (this._error)
                {
                    this.failUI();
                }
            }
        }
        
        private void finishUI()
        {
            // If the resource or image fails, the error is logged and the panels below are still
            // switched.
            try
            {
                this.tbStatus.Text = this.TryFindResource("labelFinish") as string;
                this.tbStatus.Foreground = new SolidColorBrush(Color.FromArgb(255, 39, 186, 63));
                this.imgStatus.Source = new BitmapImage(new Uri("/image/success.png", UriKind.Relative));
                // Thickness is a struct, so the margin is copied, changed and assigned back.
                Thickness margin = this.tbText.Margin;
                margin.Right = 50;
                this.tbText.Margin = margin;
            }
            catch (Exception ex)
            {
                Log.Write(LogLevel.Fatal, "set image success.png fail: " + ex.ToString());
            }

            this.stackResult.Visibility = Visibility.Visible;
            this.stackSync.Visibility = Visibility.Collapsed;
        }

        private void failUI()
        {
            try
            {
                this.tbStatus.Text = this.TryFindResource("labelFail") as string;
                this.tbStatus.Foreground = new SolidColorBrush(Color.FromArgb(255, 255, 90, 90));
                this.imgStatus.Source = new BitmapImage(new Uri("/image/error.png", UriKind.Relative));
                Thickness margin = this.tbText.Margin;
                margin.Right = 50;
                this.tbText.Margin = margin;
            }
            catch (Exception ex)
            {
                Log.Write(LogLevel.Fatal, "set image fail.png fail: " + ex.ToString());
            }

            this.stackResult.Visibility = Visibility.Visible;
            this.stackSync.Visibility = Visibility.Collapsed;
        }
    }
}
