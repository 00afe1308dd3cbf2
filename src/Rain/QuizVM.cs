/*
 * Holds two integers, a folder level and an upper ID, both starting at 0. It raises
 * PropertyChanged on every set, even when the number is unchanged.
 */
using System.Windows;
using System.ComponentModel;

namespace Rain
{
    public class QuizVM : INotifyPropertyChanged
    {
        private int folderLevel;
        public int FolderLevel
        {
            get { return folderLevel; }
            set
            {
                // There is no range check, so negative levels are stored and announced exactly as
                // given.
                folderLevel = value;
                OnPropertyChanged(new PropertyChangedEventArgs("FolderLevel"));
            }
        }

        private int upperID;
        public int UpperID
        {
            get { return upperID; }
            set
            {
                upperID = value;
                OnPropertyChanged(new PropertyChangedEventArgs("UpperID"));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, e);
            }
        }
    }
}
