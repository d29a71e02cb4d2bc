using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Navigation;
using simplDeploy.Mayor;
using SimplDeploy.Exceptions;

namespace SimplDeploy.Mayor
{
    /// <summary>
    /// Interaction logic for LongTermActionWindow.xaml.
    /// </summary>
    /// <seealso cref="System.IDisposable" />
    public partial class LongTermActionWindow : IDisposable
    {
        /// <summary>
        /// The minimum visible time in milliseconds.
        /// </summary>
        private const int
            MinVisibleTimeInMilliseconds = 1000;

        /// <summary>
        /// The known keys
        /// </summary>
        private const string
            KnownKeys = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";

        /// <summary>
        /// The closing
        /// </summary>
        private        bool              _closing;
        /// <summary>
        /// The started on
        /// </summary>
        private        DateTime?         _startedOn;
        /// <summary>
        /// The cancellation token source
        /// </summary>
        private        CancellationTokenSource? _cancellationTokenSource;
        /// <summary>
        /// The task
        /// </summary>
        private        Task?            _task;
        /// <summary>
        /// The force action key
        /// </summary>
        private readonly Key             _forceActionKey;
        /// <summary>
        /// The force action
        /// </summary>
        private readonly Action?         _forceAction;

        /// <summary>
        /// Gets a value indicating whether this <see cref="LongTermActionWindow"/> is executed.
        /// </summary>
        /// <value>
        ///   <c>true</c> if executed; otherwise, <c>false</c>.
        /// </value>
        public bool Executed { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this <see cref="LongTermActionWindow"/> is canceled.
        /// </summary>
        /// <value>
        /// <c>true</c> if canceled; otherwise, <c>false</c>.
        /// </value>
        public bool Canceled { get; private set; }

        /// <summary>
        /// Gets the progress bar.
        /// </summary>
        /// <value>
        /// The progress bar.
        /// </value>
        public ProgressBar ProgressBar => _prgBar;

        /// <summary>
        /// Gets the package.
        /// </summary>
        /// <value>
        /// The package.
        /// </value>
        public SimplDeployManifest Package { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="LongTermActionWindow"/> class.
        /// </summary>
        /// <param name="package">The package.</param>
        /// <param name="forceAction">The force action.</param>
        /// <param name="forceButtonLabel">The force button label.</param>
        /// <param name="forceButtonTooltip">The force button tooltip.</param>
        /// <exception cref="System.ArgumentNullException">package</exception>
        public LongTermActionWindow(SimplDeployManifest package, Action? forceAction = null, string? forceButtonLabel = null, string? forceButtonTooltip = null)
        {
            Package = package ?? throw new ArgumentNullException(nameof(package));

            InitializeComponent();

            // Lets RunAction see that the window is already closing, for example after Cancel, so
            // it does not close it a second time. Closing before the work has finished cancels the
            // work's token.
            Closing += (sender, args) =>
                       {
                           _closing = true;
                           _cancellationTokenSource?.Cancel();
                       };
            // While Alt is held, WPF reports the pressed key in SystemKey, not Key. The modifier
            // test is exact, so Alt+Shift+C does not cancel.
            KeyDown += (sender, args) =>
                       {
                           if (args.Key == Key.Escape)
                               Cancel();
                           if (args.KeyboardDevice.Modifiers == ModifierKeys.Alt && args.SystemKey == Key.C)
                               Cancel();
                           if (args.KeyboardDevice.Modifiers == ModifierKeys.Alt && _forceActionKey != Key.None && args.SystemKey == _forceActionKey)
                               InvokeForceAction();
                       };

            // The force button is shown only when there is an action to invoke.
            _btnForceAction.Visibility = forceAction == null ? Visibility.Collapsed : Visibility.Visible;
            // With a blank label, the button gets no content, no tooltip and no shortcut, even
            // when forceAction is set.
            if (!string.IsNullOrWhiteSpace(forceButtonLabel))
            {
                // The first letter becomes the access key, and the remainder keeps its own case.
                // For example, "retry" shows an underlined "R" followed by "etry".
                var key = forceButtonLabel.ToUpper()[0].ToString();
                // Only A-Z can become an Alt shortcut. Any other first character leaves the label
                // plain and _forceActionKey stays Key.None.
                if (KnownKeys.Contains(key))
                {
                    Enum.TryParse(key, out _forceActionKey);
                    _btnForceAction.Content = new TextBlock
                                              {
                                                  Inlines =
                                                          {
                                                              new Underline(new Run(key)),
                                                              new Run(forceButtonLabel.Substring(1))
                                                          }
                                              };
                }
                else
                    _btnForceAction.Content = forceButtonLabel;

                _btnForceAction.ToolTip = forceButtonTooltip;
            }
            _forceAction = forceAction;

            ImageHelper.TryBase64LoadPng(Package.Icon, _imgProductIcon);
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            _cancellationTokenSource?.Dispose();
            // A canceled window can close before the work has observed its token, and a task that
            // is still running can not be disposed.
            if (_task?.IsCompleted == true)
                _task.Dispose();
        }

        /// <summary>
        /// Starts the specified long term action.
        /// </summary>
        /// <param name="longTermAction">The long term action.</param>
        public void Start(Action<CancellationToken> longTermAction)
        {
            // Wraps the action as a function so both overloads share the single-run guard.
            Start(token =>
                 {
                     longTermAction(token);
                     return (object?)null;
                 });
        }

        /// <summary>
        /// Starts the specified long term function.
        /// </summary>
        /// <typeparam name="TResultType">The type of the result type.</typeparam>
        /// <param name="longTermFunc">The long term function.</param>
        /// <returns>
        /// A value of type <see cref="TResultType" />.
        /// </returns>
        /// <exception cref="SimplDeployException">Long-term-action can not be executed twice. Create new instance of LongTermActionWindow.</exception>
        public TResultType Start<TResultType>(Func<CancellationToken, TResultType> longTermFunc)
        {
            // One window runs exactly one action; a second Start throws.
            if (Executed)
                throw new SimplDeployException("Long-term-action can not be executed twice. Create new instance of LongTermActionWindow.");
            Executed = true;

            // Recorded before the work starts so the minimum visible time counts from here.
            _startedOn = DateTime.Now;

            // If the dialog is canceled before the work assigns it, the default value is returned,
            // so callers must check Canceled.
            var result = default(TResultType) !;
            // RunAction is async void and returns at its first await, so ShowDialog below runs
            // while the work is still in progress. The continuation resumes on the UI thread
            // inside the dialog's message loop and closes the window.
            RunAction(token =>
                      {
                          result = longTermFunc(token);
                      });

            ShowDialog();

            // Only a finished run sets DialogResult to true. Cancel (false) and closing through
            // the title bar (null) both count as canceled.
            Canceled = !DialogResult.GetValueOrDefault();

            // A finished run rethrows the work's exception here, to the caller of Start.
            if (!Canceled)
                _task!.GetAwaiter().GetResult();

            return result;
        }

        /// <summary>
        /// Updates the wait information.
        /// </summary>
        /// <param name="waitInformation">The wait information.</param>
        public void UpdateWaitInformation(params Inline[] waitInformation)
        {
            // Replaces the whole text rather than appending to it.
            _tbxWaitInfo.Inlines.Clear();
            foreach (var inline in waitInformation)
                _tbxWaitInfo.Inlines.Add(inline);
        }

        /// <summary>
        /// Runs the action.
        /// </summary>
        /// <param name="longTermAction">The long term action.</param>
        private async void RunAction(Action<CancellationToken> longTermAction)
        {
            _cancellationTokenSource = new();
            _task = Task.Run(() =>
                             {
                                 longTermAction(_cancellationTokenSource.Token);
                                 // The padding sleep runs on the worker thread, so the UI stays
                                 // responsive while it waits.
                                 WaitForMinTime();
                             });

            try
            {
                await _task;
            }
            catch
            {
                // Start hands a failure on to its caller; after a cancel nobody waits for it.
            }

            // The user already closed the window, so there is nothing left to close.
            if (_closing)
                return;

            Close(true);
        }

        /// <summary>
        /// Waits for minimum time.
        /// </summary>
        private void WaitForMinTime()
        {
            // Elapsed time is measured from Start. For example, work that took 300 ms leaves 700
            // ms of sleep, and work that took 1500 ms gives a negative value and no sleep. If
            // _startedOn were null, GetValueOrDefault yields DateTime.MinValue, so no wait
            // happens.
            var msRemaining = MinVisibleTimeInMilliseconds - (DateTime.Now - _startedOn.GetValueOrDefault()).TotalMilliseconds;
            if (msRemaining <= 0)
                return;

            // The cast truncates fractional milliseconds; the value is at most 1000, so it fits an
            // int.
            Thread.Sleep((int) msRemaining);
        }

        /// <summary>
        /// Closes the specified dialog result.
        /// </summary>
        /// <param name="dialogResult">if set to <c>true</c> [dialog result].</param>
        private void Close(bool dialogResult)
        {
            DialogResult = dialogResult;
            Close();
        }

        /// <summary>
        /// Cancels this instance.
        /// </summary>
        private void Cancel()
        {
            Close(false);
        }

        /// <summary>
        /// Invokes the force action.
        /// </summary>
        private void InvokeForceAction()
        {
            _forceAction?.Invoke();
        }

        /// <summary>
        /// Handles the Click event of the Cancel control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs" /> instance containing the event data.</param>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Cancel();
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
        /// Handles the Click event of the ForceAction control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs" /> instance containing the event data.</param>
        private void ForceAction_Click(object sender, RoutedEventArgs e)
        {
            InvokeForceAction();
        }
    }
}
