/*
 * Backs one bindable toolbar entry. Setting TKey or PKey stores the key and at once resolves it
 * through the add-in's language helper into Text or Image. Each of these property changes raises
 * PropertyChanged, so bound views refresh. Text and Image have private setters and change only
 * through their keys. IsEnabled is independent of both keys.
 */
using System.ComponentModel;
using System.Windows.Media;
using Rain.Data;

namespace Rain
{
    /// <summary>
    /// One tool of the post and reply tool bars. TKey is the tool's command and names its text,
    /// PKey names its picture; setting either looks it up again in the selected language.
    /// </summary>
    public class ToolItem : INotifyPropertyChanged
    {
        public ToolItem(string tKey, string pKey)
        {
            // Both setters run here, so Text and Image are filled at construction; the add-in's
            // language helper must therefore already exist.
            TKey = tKey;
            PKey = pKey;
        }

        private string tKey;
        public string TKey
        {
            get { return tKey; }
            set
            {
                tKey = value;
                // Text is set before TKey's notification is raised, so a TKey listener already
                // sees the new text.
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
                // The picture is looked up by key in the current language and converted to an
                // ImageSource on every set.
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

        private bool isEnabled = true;
        public bool IsEnabled
        {
            get { return isEnabled; }
            set
            {
                // Unlike the key setters, which notify even when the value is unchanged, this
                // setter raises the event only on a real change.
                if (value != isEnabled)
                {
                    isEnabled = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("IsEnabled"));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            // With no subscribers, raising the event does nothing.
            PropertyChanged?.Invoke(this, e);
        }
    }
}
