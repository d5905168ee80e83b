/*
 * A small draggable status window. It sizes itself to exact device pixels, centers itself, and
 * then starts NetworkManager. NetworkManager reports progress through SetStatus and asks for
 * shutdown through a callback; both are dispatched to the UI thread. The first error hides this
 * window and opens one ErrorWindow, which is reused for later errors. From then on, normal status
 * updates are ignored, and closing the error window closes this one.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Resources;
using DreamStarter.Core;
using System.Drawing;
using Bitmap = System.Drawing.Bitmap;
using Brush = System.Windows.Media.Brush;

namespace DreamStarter.UI
{
    public partial class MainWindow : Window
    {
        private NetworkManager _net;
        private ErrorWindow _errorWindow;

        /// <summary>
        /// Target size in physical pixels; ApplyPixelPerfectSize converts it to device-independent
        /// units.
        /// </summary>
        private const double TARGET_WIDTH_PX  = 360.0;
        private const double TARGET_HEIGHT_PX = 100.0;

        /// <summary>
        /// Frees the icon handle that Bitmap.GetHicon allocates, which is not released
        /// automatically.
        /// </summary>
        [DllImport("user32.dll")]
        static extern bool DestroyIcon(IntPtr hIcon);

        public MainWindow()
        {
            InitializeComponent();
            ApplyTaskbarIconFromPng("Resources/icon.png");
            this.MouseLeftButtonDown += OnMouseLeftButtonDown;
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Подгоняем размер в пикселях под DPI системы, чтобы не мылило.
                // Важно: до центрирования.
                ApplyPixelPerfectSize();

                // Пересчитываем layout перед центрированием.
                this.UpdateLayout();

                // Центрируем окно
                CenterWindow();

                // Shutdown goes through BeginInvoke, so the callback can be invoked from any
                // thread.
                _net = new NetworkManager((text, isError) => SetStatus(text, isError), () =>
                {
                    Dispatcher.BeginInvoke((System.Action)(() => Application.Current.Shutdown()));
                });

                // Awaiting inside the try sends StartAsync failures to ShowError. Because this
                // handler is async void, nothing else would observe them.
                await _net.StartAsync();
            }
            catch (Exception ex)
            {
                ShowError("Ошибка: " + ex.Message, ErrorLog.Write(ex.ToString()));
            }
        }

        private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so this check guards it.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }

        private static readonly Brush NormalBrush = (Brush)new BrushConverter().ConvertFrom("#64C8E9");

        private void ApplyPixelPerfectSize()
        {
            // For example, at 144 DPI a 360×100 pixel target becomes 240×66.7 units, which renders
            // as exactly 360×100 pixels.
            var dpi = VisualTreeHelper.GetDpi(this);
            // Device-independent units = пиксели * 96 / dpi.
            this.Width  = TARGET_WIDTH_PX  * 96.0 / dpi.PixelsPerInchX;
            this.Height = TARGET_HEIGHT_PX * 96.0 / dpi.PixelsPerInchY;
        }

        private void CenterWindow()
        {
            // Centers on the primary screen, using the same device-independent units as Width and
            // Height.
            Left = (SystemParameters.PrimaryScreenWidth - Width) / 2;
            Top = (SystemParameters.PrimaryScreenHeight - Height) / 2;
        }

        public void SetStatus(string text, bool isError)
        {
            // Updates are queued on the dispatcher rather than applied at once, so callers on any
            // thread are fine.
            Dispatcher.BeginInvoke((System.Action)(() =>
            {
                if (isError)
                {
                    // The log path comes from NetworkManager when _net exists. ErrorWindow writes
                    // its own log when that file is missing.
                    ShowError(text, _net?.LogFilePath);
                }
                else
                {
                    // Once the error window exists, normal status text is dropped so it cannot
                    // change the hidden window.
                    if (_errorWindow != null)
                        return;

                    StatusText.Text = text;
                    StatusText.ToolTip = text;
                    StatusText.Foreground = NormalBrush;
                }
            }));
        }

        private void ShowError(string message, string logFilePath)
        {
            // A later error replaces the text in the open error window instead of opening a second
            // one.
            if (_errorWindow != null)
            {
                _errorWindow.SetError(message, logFilePath);
                _errorWindow.Activate();
                return;
            }

            _errorWindow = new ErrorWindow(message, logFilePath) { Owner = this };
            _errorWindow.Closed += (sender, args) =>
            {
                Close();
            };
            // The main window is hidden, not closed, because it stays the error window's Owner
            // until that window closes it.
            Hide();
            _errorWindow.Show();
        }

        /// <summary>
        /// Иконка окна в панели задач из PNG-ресурса.
        /// </summary>
        private void ApplyTaskbarIconFromPng(string pngPath)
        {
            StreamResourceInfo sri = Application.GetResourceStream(new Uri(pngPath, UriKind.Relative));
            if (sri == null)
                return;

            using (var stream = sri.Stream)
            using (var bitmap = new Bitmap(stream))
            {
                // The handle is destroyed in finally, even when the conversion throws.
                IntPtr hIcon = bitmap.GetHicon();
                try
                {
                    this.Icon = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                        hIcon,
                        Int32Rect.Empty,
                        BitmapSizeOptions.FromEmptyOptions());
                }
                finally
                {
                    DestroyIcon(hIcon);
                }
            }
        }
    }
}
