using System.Windows;

namespace SimplDeploy.Mayor
{
    /// <summary>
    /// Interaction logic for App.xaml.
    /// </summary>
    /// <seealso cref="System.Windows.Application" />
    public partial class App : Application
    {
        /// <summary>
        /// Raises the <see cref="E:System.Windows.Application.Startup" /> event.
        /// </summary>
        /// <param name="e">A <see cref="T:System.Windows.StartupEventArgs" /> that contains the event data.</param>
        protected override void OnStartup(StartupEventArgs e)
        {
            // The whole deployment run happens inside the MainWindow constructor, through its
            // Initialized handler, before ShowDialog is reached.
            new MainWindow(e).ShowDialog();
        }
    }
}
