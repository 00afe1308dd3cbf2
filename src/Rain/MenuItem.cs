using System.ComponentModel;
using System.Windows;

namespace Rain
{
    /// <summary>
    /// One entry of the overlay menu. As with a tool, TKey names its text and PKey its picture in the
    /// selected language, looked up again when either is set, so a language switch shows.
    /// Command is what the entry does when chosen; the panel it opens and whether it is a standing
    /// entry are given by the callers but not kept, since nothing reads them.
    /// </summary>
    public class MenuItem : ToolItem
    {
        public MenuItem(string tKey, string pKey, UIElement grid, string command, bool isMain)
            : base(tKey, pKey)
        {
            Command = command;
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
    }
}
