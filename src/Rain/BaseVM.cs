/*
 * Base for view models such as DanmuListVM: two flags that notify only on a real change, and a
 * HideCommand created on first read of HideCommand unless one was assigned before.
 * ContainerVM.Hide turns a view off by setting its IsVisible to false.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace Rain
{
    public class BaseVM : INotifyPropertyChanged
    {
        private bool _isVisible;

        private bool _noticeBarVisible;

        private ICommand _hideCommand;

        public bool IsVisible
        {
            get
            {
                return _isVisible;
            }
            set
            {
                // Equal values return early, so bindings are not refreshed by assignments that
                // change nothing.
                if (value != _isVisible)
                {
                    _isVisible = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("IsVisible"));
                }
            }
        }

        public bool NoticeBarVisible
        {
            get
            {
                return _noticeBarVisible;
            }
            set
            {
                if (value != _noticeBarVisible)
                {
                    _noticeBarVisible = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("NoticeBarVisible"));
                }
            }
        }

        public ICommand HideCommand {
            get
            {
                // Assigning null through the setter makes the next read build a fresh HideCommand
                // instead of returning null.
                if (_hideCommand == null)
                {
                    _hideCommand = new HideCommand();
                }
                return _hideCommand;
            }
            set
            {
                _hideCommand = value;
            }
        }

        /// <summary>
        /// 属性改变
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            // Nothing is raised while no handler is attached.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, e);
            }
        }
    }
}
