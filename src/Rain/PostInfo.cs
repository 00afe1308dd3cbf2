using System.ComponentModel;
using Newtonsoft.Json;

namespace Rain
{
    /// <summary>
    /// One post of a student, as the service lists it: its text and picture address, the author's
    /// name and avatar address, and whether it has been sent to the class.
    /// </summary>
    public class PostInfo : INotifyPropertyChanged
    {
        // The service names a post by "postid", as in its "sendpost" and "postshown" commands.
        [JsonProperty("postid")]
        public int ID { get; set; }

        public string Content { get; set; }

        public string Pic { get; set; }

        public string User_name { get; set; }

        public string User_avatar { get; set; }

        private bool isSend;
        public bool IsSend
        {
            get { return isSend; }
            set
            {
                if (value != isSend)
                {
                    isSend = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("IsSend"));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, e);
        }
    }
}
