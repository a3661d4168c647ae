/*
 * A WPF dialog whose Send click copies the text box into TweetText, then sets DialogResult true,
 * which closes the window; otherwise TweetText stays null.
 */
namespace TwitterOutput.Dialogs
{
    using System.Windows;

    public partial class TweetWindow : Window
    {
        public string TweetText { get; private set; }

        public TweetWindow()
        {
            InitializeComponent();
        }

        void SendButtonClick(object sender, RoutedEventArgs e)
        {
            // Output reads TweetText once ShowDialog returns true.
            TweetText = TweetTextBox.Text;
            DialogResult = true;
        }
    }
}
