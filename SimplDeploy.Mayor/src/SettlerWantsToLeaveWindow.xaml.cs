using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Navigation;
using simplDeploy.Mayor;

namespace SimplDeploy.Mayor
{
    /// <summary>
    /// Interaction logic for SettlerWantsToLeaveWindow.xaml.
    /// </summary>
    /// <seealso cref="System.Windows.Window" />
    public partial class SettlerWantsToLeaveWindow : Window
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SettlerWantsToLeaveWindow"/> class.
        /// </summary>
        /// <param name="package">The package.</param>
        /// <exception cref="ArgumentNullException">package</exception>
        public SettlerWantsToLeaveWindow(SimplDeployManifest package)
        {
            Package = package ?? throw new ArgumentNullException(nameof(package));

            InitializeComponent();

            // Escape and Alt+C cancel, and Alt+U uninstalls. Alt combinations arrive in SystemKey.
            KeyDown += (sender, args) =>
                       {
                           if (args.Key == Key.Escape)
                               Close(false);
                           if (args.KeyboardDevice.Modifiers == ModifierKeys.Alt && args.SystemKey == Key.C)
                               Close(false);
                           if (args.KeyboardDevice.Modifiers == ModifierKeys.Alt && args.SystemKey == Key.U)
                               Close(true);
                       };

            ImageHelper.TryBase64LoadPng(Package.Icon, _imgProductIcon);
        }

        /// <summary>
        /// Gets the package.
        /// </summary>
        /// <value>
        /// The package.
        /// </value>
        public SimplDeployManifest Package { get; }

        /// <summary>
        /// Closes the specified dialog result.
        /// </summary>
        /// <param name="dialogResult">if set to <c>true</c> [dialog result].</param>
        private void Close(bool dialogResult)
        {
            // Callers read true as uninstall and false as cancel from ShowDialog.
            DialogResult = dialogResult;
            Close();
        }

        /// <summary>
        /// Handles the OnRequestNavigate event of the Hyperlink control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RequestNavigateEventArgs" /> instance containing the event data.</param>
        private void Hyperlink_OnRequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Opens the link with the shell's default handler.
            Process.Start(e.Uri.ToString());
        }

        /// <summary>
        /// Handles the Click event of the Uninstall control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs" /> instance containing the event data.</param>
        private void Uninstall_Click(object sender, RoutedEventArgs e)
        {
            Close(true);
        }

        /// <summary>
        /// Handles the Click event of the Cancel control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs" /> instance containing the event data.</param>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close(false);
        }
    }
}
