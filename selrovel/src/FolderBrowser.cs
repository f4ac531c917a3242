/*
 * Shows a folder picker that starts at selectedPath and returns true only when the user chooses
 * OK.
 */
using System.Windows.Forms;

namespace selrovel
{
    public class FolderBrowser
    {
        public static bool showDialogue(ref string selectedPath, bool showNewFolderButton)
        {
            var folderBrowserDialog1 = new FolderBrowserDialog();
            folderBrowserDialog1.SelectedPath = selectedPath;
            folderBrowserDialog1.ShowNewFolderButton = showNewFolderButton;
            DialogResult r = folderBrowserDialog1.ShowDialog();
            // selectedPath is copied back even when the dialog is cancelled.
            selectedPath = folderBrowserDialog1.SelectedPath;
            if (r == DialogResult.OK)
            {
                return true;
            }
            return false;
        }
    }

}
