using System.Windows;

namespace Rain
{
    /// <summary>
    /// A page of the overlay window: NTWin hands it the window and asks it to switch language.
    /// </summary>
    public interface IWin
    {
        void SetParent(Window win);

        void SetLange();
    }
}
