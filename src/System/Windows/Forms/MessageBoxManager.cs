namespace System.Windows.Forms
{
    public static class MessageBoxManager
    {
        /// <summary>
        /// Shows the message box on the UI thread, from whatever thread calls.
        /// </summary>
        public static DialogResult Show_InvokeRequired(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton)
        {
            return global::System.Windows.Application.Current.Dispatcher.Invoke(
                () => MessageBox.Show(text, caption, buttons, icon, defaultButton));
        }
    }
}
