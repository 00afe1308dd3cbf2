using System;
using System.Windows;
using System.Windows.Threading;

namespace EvdeTix
{
    /// <summary>
    /// A small topmost message window at the bottom right of the screen, with an optional action
    /// button and an optional auto-close.
    /// </summary>
    public partial class MessageWindow : Window
    {
        private readonly DispatcherTimer _closeTimer = new DispatcherTimer();
        private Action _action;

        public MessageWindow()
        {
            InitializeComponent();
            _closeTimer.Tick += (s, e) => HideText();
            SizeChanged += (s, e) =>
            {
                Left = SystemParameters.WorkArea.Right - ActualWidth - 8;
                Top = SystemParameters.WorkArea.Bottom - ActualHeight - 8;
            };
        }

        /// <summary>
        /// Shows the text. Null title, action text or close text hide their part; autoCloseMs
        /// &gt; 0 hides the window after that many milliseconds.
        /// </summary>
        public void ShowText(string message, string title, string actionText, string closeText, int autoCloseMs, Action action)
        {
            messageText.Text = message;
            titleText.Text = title;
            titleText.Visibility = string.IsNullOrEmpty(title) ? Visibility.Collapsed : Visibility.Visible;
            actionBtn.Content = actionText;
            actionBtn.Visibility = string.IsNullOrEmpty(actionText) ? Visibility.Collapsed : Visibility.Visible;
            closeBtn.Content = closeText;
            closeBtn.Visibility = string.IsNullOrEmpty(closeText) ? Visibility.Collapsed : Visibility.Visible;
            _action = action;
            _closeTimer.Stop();
            if (autoCloseMs > 0)
            {
                _closeTimer.Interval = TimeSpan.FromMilliseconds(autoCloseMs);
                _closeTimer.Start();
            }
            Show();
        }

        public void HideText()
        {
            _closeTimer.Stop();
            Hide();
        }

        private void actionBtn_Click(object sender, RoutedEventArgs e)
        {
            HideText();
            _action?.Invoke();
        }

        private void closeBtn_Click(object sender, RoutedEventArgs e)
        {
            HideText();
        }
    }
}
