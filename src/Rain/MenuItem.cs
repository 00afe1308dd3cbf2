using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using Rain.Data;

namespace Rain
{
    /// <summary>
    /// One entry of the overlay menu. TKey names its text and PKey its picture in the selected
    /// language; setting either looks the text or picture up again, so a language switch shows.
    /// Command is what the entry does when chosen; Grid is the panel it opens (or null); IsMain is
    /// true for the standing entries and false for the problem entries.
    /// </summary>
    public class MenuItem : INotifyPropertyChanged
    {
        public MenuItem(string tKey, string pKey, UIElement grid, string command, bool isMain)
        {
            TKey = tKey;
            PKey = pKey;
            Grid = grid;
            Command = command;
            IsMain = isMain;
        }

        public UIElement Grid { get; private set; }

        public bool IsMain { get; private set; }

        private string tKey;
        public string TKey
        {
            get { return tKey; }
            set
            {
                tKey = value;
                Text = EvdeTix.Globals.ThisAddIn.LanguageHelperObj.GetMsgLableValue(value, true);
                OnPropertyChanged(new PropertyChangedEventArgs("TKey"));
            }
        }

        private string pKey;
        public string PKey
        {
            get { return pKey; }
            set
            {
                pKey = value;
                Image = ImageUtils.BitmapToImageSource(EvdeTix.Globals.ThisAddIn.LanguageHelperObj.GetMsgLableBitmap(value, true));
                OnPropertyChanged(new PropertyChangedEventArgs("PKey"));
            }
        }

        private string text;
        public string Text
        {
            get { return text; }
            private set
            {
                text = value;
                OnPropertyChanged(new PropertyChangedEventArgs("Text"));
            }
        }

        private ImageSource image;
        public ImageSource Image
        {
            get { return image; }
            private set
            {
                image = value;
                OnPropertyChanged(new PropertyChangedEventArgs("Image"));
            }
        }

        private string command;
        public string Command
        {
            get { return command; }
            set
            {
                command = value;
                OnPropertyChanged(new PropertyChangedEventArgs("Command"));
            }
        }

        /// <summary>
        /// Count shown on the entry's badge (posts not read yet); 0 shows none.
        /// </summary>
        private int unreadNum;
        public int UnreadNum
        {
            get { return unreadNum; }
            set
            {
                if (value != unreadNum)
                {
                    unreadNum = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("UnreadNum"));
                }
            }
        }

        /// <summary>
        /// Turns the entry into another one (the danmu on/off switch trades places this way).
        /// </summary>
        public void SetSwitch(string tkey, string pkey, string command)
        {
            TKey = tkey;
            PKey = pkey;
            Command = command;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, e);
        }
    }
}
