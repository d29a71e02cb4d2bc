using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Navigation;
using simplDeploy.Mayor;

namespace SimplDeploy.Mayor
{
    /// <summary>
    /// Interaction logic for UpdateReadyWindow.xaml.
    /// </summary>
    /// <seealso cref="System.Windows.Window" />
    public partial class UpdateReadyWindow : Window
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="UpdateReadyWindow"/> class.
        /// </summary>
        /// <param name="package">The package.</param>
        /// <param name="waitHandleForClosingProcess">The wait handle for closing process.</param>
        /// <exception cref="ArgumentNullException">package</exception>
        public UpdateReadyWindow(SimplDeployManifest package, Action waitHandleForClosingProcess)
        {
            Package = package ?? throw new ArgumentNullException(nameof(package));

            InitializeComponent();

            // Escape and Alt+D choose not to restart, and Alt+R restarts. Alt combinations arrive
            // in SystemKey.
            KeyDown += (sender, args) =>
                       {
                           if (args.Key == Key.Escape)
                               DontRestart();
                           if (args.KeyboardDevice.Modifiers == ModifierKeys.Alt && args.SystemKey == Key.D)
                               DontRestart();
                           if (args.KeyboardDevice.Modifiers == ModifierKeys.Alt && args.SystemKey == Key.R)
                               Restart();
                       };

            ImageHelper.TryBase64LoadPng(Package.Icon, _imgProductIcon);

            // The task blocks in the wait callback. Once it returns, the dialog resolves as
            // Restart without user input.
            System.Threading.Tasks.Task.Run(() =>
                                            {
                                                waitHandleForClosingProcess();
                                                Dispatcher.Invoke(Restart);
                                            });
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
            // Callers read true as restart and false as don't restart from ShowDialog.
            DialogResult = dialogResult;
            Close();
        }

        /// <summary>
        /// Restarts this instance.
        /// </summary>
        private void Restart()
        {
            Close(true);
        }

        /// <summary>
        /// Donts the restart.
        /// </summary>
        private void DontRestart()
        {
            Close(false);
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
        /// Handles the Click event of the Restart control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs" /> instance containing the event data.</param>
        private void Restart_Click(object sender, RoutedEventArgs e)
        {
            Restart();
        }

        /// <summary>
        /// Handles the Click event of the DontRestart control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs" /> instance containing the event data.</param>
        private void DontRestart_Click(object sender, RoutedEventArgs e)
        {
            DontRestart();
        }
    }
}
