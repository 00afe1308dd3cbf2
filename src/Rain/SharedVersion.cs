/*
 * Builds its whole page in code: a logo above a centred, wrapping white caption, stacked in a grid
 * painted with the background bitmap. The caption text comes from the add-in's language helper
 * when the control loads and again on each SetLange call. SetParent only records the hosting
 * window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EvdeTix;
using Rain.Data;

namespace Rain
{
    /// <summary>
    /// 共享屏幕预览窗口：公用电脑版在 NTWin 上的页面，显示徽标和课程提示
    /// </summary>
    public partial class SharedVersion : UserControl, IWin
    {
        private Window parentWin;
        private readonly TextBlock caption;
        // The add-in's custom logo (customlogo) arrives later; App.BeginSlideShow sets both again.
        internal readonly Image logo;
        internal readonly Grid back;

        public SharedVersion()
        {
            logo = new Image
            {
                Source = CResources.WhiteLogo.BitmapToImageSource(),
                Height = 96,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            caption = new TextBlock
            {
                Foreground = Brushes.White,
                FontSize = 28,
                Margin = new Thickness(0, 24, 0, 0),
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center
            };
            var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            panel.Children.Add(logo);
            panel.Children.Add(caption);
            // The grid is kept in a field so other code can reach the background after
            // construction.
            back = new Grid { Background = CResources.Back.BitmapToImageBrush(), Children = { panel } };
            Content = back;
            // The caption stays empty until the control is loaded, because the text is fetched
            // only here and in later SetLange calls.
            Loaded += (s, e) => SetLange();
        }

        /// <summary>
        /// Called with the NTWin that holds this page.
        /// </summary>
        public void SetParent(Window win)
        {
            parentWin = win;
        }

        /// <summary>
        /// 语言切换后重新取文字
        /// </summary>
        public void SetLange()
        {
            // Dispatcher.Invoke lets SetLange be called from any thread after a language switch,
            // while the TextBlock is touched only on its own thread.
            this.Dispatcher.Invoke(() =>
            {
                caption.Text = Globals.ThisAddIn.LanguageHelperObj.GetMsgLableValue("aglessonstart", true);
            });
        }
    }
}
