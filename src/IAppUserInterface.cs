namespace java_launcher_wpf
{
    /// <summary>
    /// What App asks of its user. Calls come from App's worker thread.
    /// </summary>
    public interface IAppUserInterface
    {
        bool AskQuestion(string key);

        /// <summary>
        /// The chosen path, or null when the dialog is closed.
        /// </summary>
        string AskToSaveFile(string fileName, string extension, string filter, string initialDirectory);

        void ShowError(string message);

        void ShowWarning(string message);

        void ShowMessage(string message);

        void ShowBetaUnicodeModeNotSupported();
    }
}
