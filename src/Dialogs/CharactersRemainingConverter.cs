/*
 * Converts bound text into the number of characters still allowed, with the limit passed as a
 * boxed int converter parameter: a limit of 140 and a counted length of 150 gives -10.
 */
namespace TwitterOutput.Dialogs
{
    using System;
    using System.Globalization;
    using System.Windows.Data;
    using Tweetinvi.Core.Extensions;

    class CharactersRemainingConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var stringValue = value.ToString();
            return (int) parameter - stringValue.TweetLength(true);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
