/*
 * Shows a modal error message box with a single OK button.
 */
using System.Windows.Forms;

namespace QualeRel.BToE.View
{
    public static class ErrorBox
    {
        public static void Show(string text, string caption)
        {
            MessageBox.Show(text, caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
