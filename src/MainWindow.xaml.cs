/*
 * Hosts one run of App. Once the window has been rendered, it starts App.Start on a background
 * thread and polls App.State every 200 ms on the UI thread to show the message, progress and
 * version. When the worker returns, Finish runs on the UI thread, stops the polling, and then
 * either keeps the window open on an error or closes it. The window also serves as App's
 * IAppUserInterface: its question, save-dialog and message methods may be called from the worker
 * thread. They marshal to the UI thread through Dispatcher.Invoke and block the caller until the
 * user answers.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace java_launcher_wpf
{
    /// <summary>
    /// Runs App on a worker thread and shows its state until it ends.
    /// </summary>
    public partial class MainWindow : Window, IAppUserInterface
    {
        /// <summary>
        /// Ticks run on the UI thread, so ShowState may touch the controls directly; the interval
        /// bounds how stale the shown state can be.
        /// </summary>
        private readonly DispatcherTimer stateTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        private App app;
        /// <summary>
        /// True from the start of the worker until Finish runs; Window_Closing uses it to tell a
        /// user's close apart from the final one.
        /// </summary>
        private bool running;

        public MainWindow()
        {
            InitializeComponent();
            stateTimer.Tick += (sender, e) => ShowState();
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
            app = new App(this);
            running = true;
            stateTimer.Start();
            // A background thread does not keep the process alive once the window has closed.
            new Thread(() =>
            {
                app.Start();
                // Invoke waits until Finish has run on the UI thread, so the worker thread ends
                // only after the window has reacted.
                Dispatcher.Invoke(Finish);
            }) { IsBackground = true }.Start();
        }

        private void ShowState()
        {
            var state = app.State;
            // State is null until App has published one; the next tick simply tries again.
            if (state == null)
                return;
            StateText.Text = Text(state.Message) + (state.AppendMessage == null ? "" : " " + state.AppendMessage);
            // A Progress of -1 makes the bar indeterminate and a value from 0 up sets it; for
            // example 42 shows the bar at 42, while any other negative value leaves the bar as it
            // was.
            StateProgress.IsIndeterminate = state.Progress == -1;
            if (state.Progress >= 0)
                StateProgress.Value = state.Progress;
            VersionText.Text = App.VERSION + (app.LauncherNameVersion == null ? "" : "    " + app.LauncherNameVersion);
        }

        /// <summary>
        /// An error stays shown; any other end closes the window, and the program ends.
        /// </summary>
        private void Finish()
        {
            running = false;
            stateTimer.Stop();
            // One last refresh, because the final state may have been set after the last tick.
            ShowState();
            var state = app.State;
            // An error on a cancelled run counts as an ordinary end and closes the window.
            if (state != null && state.Error != null && !state.Cancelled)
            {
                CancelButton.Visibility = Visibility.Collapsed;
                LogsButton.Visibility = Visibility.Visible;
                CloseButton.Visibility = Visibility.Visible;
                return;
            }
            // By now running is false, so Window_Closing lets this close go through.
            Close();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (!running)
                return;
            // Closes once the worker has wound down.
            e.Cancel = true;
            // If the stopped run still ends in an error not marked cancelled, Finish keeps the
            // window open instead of closing it.
            app.Stop();
        }

        /// <summary>
        /// app is null until the window has been rendered, hence the null check.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e) => app?.Stop();

        private void LogsButton_Click(object sender, RoutedEventArgs e) => App.OpenLogsFolder();

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

        public bool AskQuestion(string key)
        {
            // The modal box is owned by this window, and the worker stays blocked in Invoke until
            // the user picks Yes or No.
            return Dispatcher.Invoke(() =>
                MessageBox.Show(this, Text(key), App.BRAND, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes);
        }

        public string AskToSaveFile(string fileName, string extension, string filter, string initialDirectory)
        {
            return Dispatcher.Invoke(() =>
            {
                var dialog = new SaveFileDialog
                {
                    FileName = fileName,
                    DefaultExt = extension,
                    Filter = filter,
                    InitialDirectory = initialDirectory
                };
                // ShowDialog returns a nullable bool, so cancelling or closing the dialog gives
                // null rather than a path.
                return dialog.ShowDialog(this) == true ? dialog.FileName : null;
            });
        }

        public void ShowError(string message) => Show(message, MessageBoxImage.Error);

        public void ShowWarning(string message) => Show(message, MessageBoxImage.Warning);

        public void ShowMessage(string message) => Show(message, MessageBoxImage.Information);

        /// <summary>
        /// Passes a resource key, which Text turns into the shown message.
        /// </summary>
        public void ShowBetaUnicodeModeNotSupported() => ShowError("BetaUnicodeModeNotSupported");

        private void Show(string message, MessageBoxImage image)
        {
            Dispatcher.Invoke(() => { MessageBox.Show(this, Text(message), App.BRAND, MessageBoxButton.OK, image); });
        }

        /// <summary>
        /// The resource text of a message key; plain text, such as the bootstrap's alerts, stays as it is.
        /// </summary>
        private static string Text(string key) => Application.Current.TryFindResource(key) as string ?? key;
    }
}
