/*
 * Shows a startup error with buttons to open the log in Notepad, open the support page, or close.
 * The constructor shrinks the window to fit the work area. SetError sets a default message when
 * none is given, and writes a log through ErrorLog when the given file is missing. SetError may be
 * called again on an open window to replace the error. Failures of the buttons' actions are
 * appended below the message instead of opening another dialog.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;

namespace DreamStarter.UI
{
    public partial class ErrorWindow : Window
    {
        private const string SupportUrl = "http://support.example/tickets";

        private string _logFilePath;
        private string _errorMessage;

        public ErrorWindow(string message, string logFilePath = null)
        {
            InitializeComponent();
            var workArea = SystemParameters.WorkArea;
            // A 24-unit margin is kept, and Math.Max keeps sizes positive on a tiny work area. A
            // 1000×700 work area caps the window at 976×676.
            double availableWidth = Math.Max(1, workArea.Width - 24);
            double availableHeight = Math.Max(1, workArea.Height - 24);

            // Minimums are clamped first because in WPF a larger MinWidth or MinHeight overrides
            // the Width or Height set below.
            MinWidth = Math.Min(MinWidth, availableWidth);
            MinHeight = Math.Min(MinHeight, availableHeight);
            Width = Math.Min(Width, availableWidth);
            Height = Math.Min(Height, availableHeight);

            SetError(message, logFilePath);
        }

        public void SetError(string message, string logFilePath)
        {
            _errorMessage = string.IsNullOrWhiteSpace(message)
                ? "Произошла неизвестная ошибка при запуске."
                : message;
            // File.Exists is false for null, so with no valid path only the message text is
            // logged, without a stack trace. _logFilePath can still end up null if that write
            // fails.
            _logFilePath = File.Exists(logFilePath) ? logFilePath : DreamStarter.Core.ErrorLog.Write(_errorMessage);
            ErrorDetailsText.Text = _errorMessage;
            ErrorDetailsText.ScrollToHome();
            OpenLogButton.ToolTip = _logFilePath ?? "Не удалось сохранить лог ошибки";
        }

        private void OpenLog_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Writes the log again if the file was deleted after SetError or was never
                // created.
                if (!File.Exists(_logFilePath))
                {
                    _logFilePath = DreamStarter.Core.ErrorLog.Write(_errorMessage);
                }

                if (string.IsNullOrEmpty(_logFilePath))
                {
                    throw new IOException("Не удалось сохранить лог. Скопируйте текст ошибки из этого окна и передайте его в поддержку.");
                }

                // Notepad from the System folder is started directly. The path is wrapped in
                // quotes so that spaces survive.
                Process.Start(new ProcessStartInfo
                {
                    FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "notepad.exe"),
                    Arguments = "\"" + _logFilePath + "\"",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                // The log path is appended so the user can find the file by hand.
                ShowActionError("Не удалось открыть лог. " + ex.Message +
                    (string.IsNullOrEmpty(_logFilePath) ? string.Empty : "\nФайл лога: " + _logFilePath));
            }
        }

        private void OpenSupport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = SupportUrl,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                ShowActionError("Не удалось открыть браузер. Откройте страницу http://support.example/tickets вручную.\n" + ex.Message);
            }
        }

        private void ShowActionError(string message)
        {
            // The text is rebuilt from _errorMessage each time, so a new action error replaces the
            // previous note instead of stacking under it.
            ErrorDetailsText.Text = _errorMessage + Environment.NewLine + Environment.NewLine + message;
            ErrorDetailsText.ScrollToEnd();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // For the window MainWindow opens, closing here also closes MainWindow through its
            // Closed handler.
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Close();
            }
        }
    }
}
