/*
 * A WPF dialog that passes the percent set on Progress to the UploadProgress control and turns its
 * cancel button's click into a CancelClicked event.
 */
namespace TwitterOutput.Dialogs
{
    using System;
    using System.Windows;

    public partial class ProgressBar : Window
    {
        public event EventHandler CancelClicked;

        public ProgressBar()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Upload progress in percent, 0 to 100.
        /// </summary>
        public int Progress
        {
            set { UploadProgress.Value = value; }
        }

        void CancelButtonClick(object sender, RoutedEventArgs e)
        {
            // With no subscriber the click does nothing.
            CancelClicked?.Invoke(this, EventArgs.Empty);
        }
    }
}
