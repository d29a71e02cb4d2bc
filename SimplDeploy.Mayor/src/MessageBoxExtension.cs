using System.Windows;

namespace simplDeploy.Mayor
{
    /// <summary>
    /// Message boxes of the Mayor.
    /// </summary>
    public static class MessageBoxExtension
    {
        /// <summary>
        /// Shows the exception message.
        /// </summary>
        /// <param name="message">The message.</param>
        public static void ShowExceptionMessage(string message)
        {
            MessageBox.Show(message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
