using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Forms = System.Windows.Forms;

namespace Rain
{
    /// <summary>
    /// System-wide hot keys of one window. The window must have its handle (created on Loaded).
    /// A pressed chord is reported as the key with its modifier bits, e.g. F6 | Shift | Control | Alt.
    /// </summary>
    public class HotKeys : IDisposable
    {
        private const int WM_HOTKEY = 0x0312;

        public delegate void HotKeyCallBackHanlder(Forms.Keys vk, ref bool handled);

        public event HotKeyCallBackHanlder KeyCallBack;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        private readonly IntPtr handle;
        private readonly HwndSource source;
        private readonly List<int> ids = new List<int>();
        private int nextId = 0x0100;

        public HotKeys(Window window)
        {
            handle = new WindowInteropHelper(window).Handle;
            source = HwndSource.FromHwnd(handle);
            source.AddHook(WndProc);
        }

        /// <summary>
        /// Registers one chord; false when another program holds it already.
        /// </summary>
        public bool Regist(KeyModifiers modifiers, Forms.Keys key)
        {
            int id = nextId++;
            if (!RegisterHotKey(handle, id, (uint)modifiers, (uint)key))
            {
                return false;
            }
            ids.Add(id);
            return true;
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_HOTKEY && ids.Contains(wParam.ToInt32()))
            {
                // The low word holds the modifiers, the high word the virtual key.
                long l = lParam.ToInt64();
                KeyModifiers mods = (KeyModifiers)(l & 0xFFFF);
                Forms.Keys vk = (Forms.Keys)((l >> 16) & 0xFFFF);
                if ((mods & KeyModifiers.Shift) != 0) vk |= Forms.Keys.Shift;
                if ((mods & KeyModifiers.Control) != 0) vk |= Forms.Keys.Control;
                if ((mods & KeyModifiers.Alt) != 0) vk |= Forms.Keys.Alt;
                KeyCallBack?.Invoke(vk, ref handled);
            }
            return IntPtr.Zero;
        }

        public void Dispose()
        {
            foreach (int id in ids)
            {
                UnregisterHotKey(handle, id);
            }
            ids.Clear();
            source.RemoveHook(WndProc);
        }
    }
}
