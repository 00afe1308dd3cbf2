/*
 * Holds the state of a send-confirmation flow: confirmation text and tip, texts for the sending
 * step, a second counter, and visibility flags for the confirm, sending, success and failed views.
 * Each setter stores a value and raises PropertyChanged only when it differs. StatusClear brings
 * most of this back to its start through those setters, leaving SendingText and SendingTip as they
 * are. Which flags are true at once is decided by callers, since the class does not keep them
 * exclusive.
 */
using System.Windows;
using System.ComponentModel;

namespace Rain
{
    public class SendConfirmVM : INotifyPropertyChanged
    {
        /// <summary>
        /// The reset goes through the setters rather than the fields. Resetting from a visible
        /// success with the counter at 0 raises SuccessVisible and SecondCount events, while fields
        /// already at their reset value raise nothing.
        /// </summary>
        public void StatusClear()
        {
            // The texts reset to empty strings, not null. On a fresh instance, whose texts are
            // null, the first reset therefore raises one event for each of the two.
            ConfirmText = "";
            ConfirmTip = "";
            ConfirmVisible = false;
            SendingVisible = false;
            SuccessVisible = false;
            FailedVisible = false;
            // 2 matches the field's initial value, so a reset counter looks the same as on a new
            // instance.
            SecondCount = 2;
        }

        private string confirmText;
        public string ConfirmText
        {
            get { return confirmText; }
            set
            {
                if (value != confirmText)
                {
                    confirmText = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("ConfirmText"));
                }
            }
        }
        private string confirmTip;
        public string ConfirmTip
        {
            get { return confirmTip; }
            set
            {
                if (value != confirmTip)
                {
                    confirmTip = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("ConfirmTip"));
                }
            }
        }
        /// <summary>
        /// The counter starts at 2. Nothing in this class counts it down or keeps it above 0.
        /// </summary>
        private int secondCount = 2;
        public int SecondCount
        {
            get { return secondCount; }
            set
            {
                if (value != secondCount)
                {
                    secondCount = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("SecondCount"));
                }
            }
        }
        private bool confirmVisible = false;
        public bool ConfirmVisible
        {
            get { return confirmVisible; }
            set
            {
                if (value != confirmVisible)
                {
                    confirmVisible = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("ConfirmVisible"));
                }
            }
        }
        private bool sendingVisible;
        public bool SendingVisible
        {
            get { return sendingVisible; }
            set
            {
                if (value != sendingVisible)
                {
                    sendingVisible = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("SendingVisible"));
                }
            }
        }
        /// <summary>
        /// SendingText and SendingTip start null and are not touched by StatusClear, so they keep
        /// whatever a caller last assigned.
        /// </summary>
        private string sendingText;
        public string SendingText
        {
            get { return sendingText; }
            set
            {
                if (value != sendingText)
                {
                    sendingText = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("SendingText"));
                }
            }
        }
        private string sendingTip;
        public string SendingTip
        {
            get { return sendingTip; }
            set
            {
                if (value != sendingTip)
                {
                    sendingTip = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("SendingTip"));
                }
            }
        }
        private bool successVisible;
        public bool SuccessVisible
        {
            get { return successVisible; }
            set
            {
                if (value != successVisible)
                {
                    successVisible = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("SuccessVisible"));
                }
            }
        }
        private bool failedVisible = false;
        public bool FailedVisible
        {
            get { return failedVisible; }
            set
            {
                if (value != failedVisible)
                {
                    failedVisible = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("FailedVisible"));
                }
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
