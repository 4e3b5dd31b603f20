// A stand-in for Microsoft.WindowsAPICodePack.Dialogs.CommonOpenFileDialog (Windows API Code Pack), doing its work with Windows Forms' FolderBrowserDialog.
using System;
using System.Windows.Forms;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    /// <summary>
    /// Result of <see cref="CommonOpenFileDialog.ShowDialog()"/>.
    /// </summary>
    public enum CommonFileDialogResult
    {
        None = 0,
        Ok = 1,
        Cancel = 2
    }

    /// <summary>
    /// Open dialog for a folder (IsFolderPicker) or files; FileName holds the first choice after Ok.
    /// </summary>
    public class CommonOpenFileDialog : IDisposable
    {
        private string[] _fileNames = new string[0];

        public bool IsFolderPicker { get; set; }
        public bool Multiselect { get; set; }
        public string Title { get; set; }

        public string FileName
        {
            get
            {
                if (_fileNames.Length == 0)
                    throw new InvalidOperationException("No item was chosen.");
                return _fileNames[0];
            }
        }

        public CommonFileDialogResult ShowDialog()
        {
            DialogResult result;
            if (IsFolderPicker)
            {
                using (var dlg = new FolderBrowserDialog { Description = Title, ShowNewFolderButton = true })
                {
                    result = dlg.ShowDialog();
                    _fileNames = result == DialogResult.OK ? new[] { dlg.SelectedPath } : new string[0];
                }
            }
            else
            {
                using (var dlg = new OpenFileDialog { Title = Title, Multiselect = Multiselect })
                {
                    result = dlg.ShowDialog();
                    _fileNames = result == DialogResult.OK ? dlg.FileNames : new string[0];
                }
            }
            return result == DialogResult.OK ? CommonFileDialogResult.Ok : CommonFileDialogResult.Cancel;
        }

        public void Dispose()
        {
            _fileNames = new string[0];
        }
    }
}
