/*
 * Shows the screen name of the signed-in account and lets the user sign out; the caller reads
 * SignOut after the window closes.
 */
namespace TwitterOutput.Dialogs
{
    using System;
    using System.Threading;
    using System.Windows;
    using Tweetinvi;
    using Tweetinvi.Core.Interfaces.Models;

    public partial class AccountWindow : Window
    {
        public bool SignOut { get; private set; }

        public AccountWindow()
        {
            InitializeComponent();

            // The account lookup is a network call, so it runs on a pool thread and the window
            // opens without waiting for it.
            ThreadPool.QueueUserWorkItem(
                state =>
                {
                    GetAccountName();
                });
        }

        void GetAccountName()
        {
            var authenticatedUser = User.GetAuthenticatedUser(AuthenticationManager.UserCredentials);
            var settings = authenticatedUser?.GetAccountSettings();
            if (settings != null)
            {
                // The label belongs to the UI thread, so its text is set through the dispatcher;
                // if no user or settings come back, the label keeps its initial text.
                Dispatcher.BeginInvoke(new Action(
                    () =>
                    {
                        AccountNameLabel.Text = settings.ScreenName;
                    }));
            }
        }
        
        void SignOutButtonClick(object sender, RoutedEventArgs e)
        {
            AuthenticationManager.SignOut();
            SignOut = true;
            Close();
        }
    }
}
