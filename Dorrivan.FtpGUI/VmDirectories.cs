/*
 * Backs a folder-picker dialog. GetDirInfos loads the folder entries under a path through the main
 * view model, shortens their names relative to that path and makes the path the current folder.
 * The current folder, kept in _selectedFolderName, is the parent for every create, rename and
 * delete call, and each of those calls reloads the list afterwards. Create and rename put a
 * VmDirInfo into an edit mode, and the server call runs only when that entry's Name changes.
 * InitFolder loads the starting folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Input;
using Dorrivan.FtpGUI.ViewModels;
using Dorrivan.Services.CommonInterfaces;
using Dorrivan.SharedGUI;
using Dorrivan.Tools.Common;
using Common = Dorrivan.Tools.Common.Common;
using Dorrivan.Wpf;
using ICommand = System.Windows.Input.ICommand;

namespace Dorrivan.FtpGUI
{
    public class VmDirectories : VmBase
    {
        private readonly List< VmDirInfo> _directories = new List< VmDirInfo>();

        private readonly ILoggingServiceCommon _loggingService;

        /// <summary>
        /// Taken from App when the object is built; while it is null the commands stay disabled and
        /// InitFolder loads nothing.
        /// </summary>
        private readonly MainViewModel _vmMain = App.MainVm;

        /// <summary>
        /// Holds the old name of the entry being renamed, because the entry's own Name is
        /// overwritten by the user's edit.
        /// </summary>
        private VmDirInfo _clonedDirInfo;

        private ICommand _cmdCreateNewFolder;

        private ICommand _cmdDeleteFolder;

        private ICommand _cmdRenameFolder;

        private string _initDir;

        private VmDirInfo _selectedFolder;

        private string _selectedFolderName;

        public VmDirectories() { _loggingService = App.LoggingService; }

        public ICommand CreateNewFolderCommand
        {
            get
            { return _cmdCreateNewFolder ?? (_cmdCreateNewFolder = new RelayCommand(CmdCreateNewFolder_Executed, CmdCreateNewFolder_CanExecuted)); }
        }

        public ICommand DeleteFolderCommand
        {
            get
            { return _cmdDeleteFolder ?? (_cmdDeleteFolder = new RelayCommand(CmdDeleteFolder_Executed, CmdDeleteFolder_CanExecuted)); }
        }

        public VmDirInfo[] DirInfos { get { return _directories.ToArray(); } }

        public string InitFolder
        {
            set
            {
                try
                {
                    _initDir = value;
                    if (_vmMain == null)
                        return;

                    // GetDirInfos already sets the current folder. This line replaces it with the
                    // requested path on a 0 result and clears it otherwise, so a null start path
                    // with a 0 result ends as null, not empty.
                    if (GetDirInfos(_initDir) == 0)
                        SelectedFolderName = _initDir;
                    else
                        SelectedFolderName = null;
                }
                catch (Exception ex)
                {
                    _loggingService.Error(GetType(), MethodInfo.GetCurrentMethod().Name + " " + ex.Message);
                }
            }
        }

        public ICommand RenameFolderCommand
        {
            get
            { return _cmdRenameFolder ?? (_cmdRenameFolder = new RelayCommand(CmdRenameFolder_Executed, CmdRenameFolder_CanExecuted)); }
        }

        public VmDirInfo SelectedFolder
        {
            get { return _selectedFolder; }
            set
            {
                _selectedFolder = value;
                NotifyChanged(m => SelectedFolder);
            }
        }

        public string SelectedFolderName
        {
            get { return _selectedFolderName; }
            set
            {
                _selectedFolderName = value;
                NotifyChanged(m => SelectedFolderName);
            }
        }

        public string WinTitle { get { return App.MLProv.GetValue("Allgemein", "VerzeichnisAuswaehlen"); } }


        /// <summary>
        /// Returns the code from SrvLoadDirInfos, or -1 when an exception is caught. The list is
        /// cleared first, so a failure leaves it empty, and the finally block always announces
        /// DirInfos.
        /// </summary>
        public int GetDirInfos(string pathFull)
        {
            try
            {
                _directories.Clear();
                // Goes one level up by trimming trailing backslashes and cutting after the last
                // one: "C:\Data\Sub" becomes "C:\Data\", "C:\Data\" becomes "C:\", and "C:"
                // becomes empty. A null current folder makes TrimEnd throw and ends in -1.
                if (pathFull == "..")
                {
                    _selectedFolderName = _selectedFolderName.TrimEnd('\\');
                    //letzten Ordner abschneiden
                    int idx = _selectedFolderName.LastIndexOf("\\", StringComparison.Ordinal);
                    if (idx < 0)
                        pathFull = string.Empty;
                    else
                        pathFull = _selectedFolderName.Substring(0, idx + 1);
                }
                else if (pathFull == null)
                    pathFull = string.Empty;

                System.Collections.Generic.KeyValuePair<string, int?>[] ninfos = null;
                int errCode = _vmMain.SrvLoadDirInfos(pathFull, ref ninfos);

                if (ninfos != null && ninfos.GetLength(0) > 0)
                {
                    foreach (System.Collections.Generic.KeyValuePair<string, int?> info in ninfos)
                        _directories.Add(new VmDirInfo{ Name = info.Key, CountSubItems = info.Value });

                    int count = _directories.Count;
                    for (int idx = 0; idx < count; idx++)
                    {
                        // Only entries with a sub-item count are shortened. With pathFull
                        // "C:\Data\", the name "C:\Data\Logs" becomes "Logs". With an empty
                        // pathFull, every name matches and only the backslash trim applies.
                        if (_directories[idx].CountSubItems != null)
                        {
                            if (_directories[idx].Name.IndexOf(pathFull, StringComparison.Ordinal) == 0)
                            {
                                _directories[idx].Name = _directories[idx].Name.Substring(pathFull.Length);
                                _directories[idx].Name = _directories[idx].Name.Trim('\\');
                            }
                        }
                    }
                }
                // Only a result of 1 clears the current folder; every other code keeps pathFull as
                // the current folder.
                SelectedFolderName = errCode == 1 ? null : pathFull;
                return errCode;
            }
            catch (Exception ex)
            {
                _loggingService.Error(GetType(), MethodInfo.GetCurrentMethod().Name + " " + ex.Message);
                return -1;
            }
            finally
            {
                NotifyChanged(m => DirInfos);
            }
        }


        /// <summary>
        /// Abfragen, ob im dirTocheck gelesen und geschrieben werden kann.
        /// </summary>
        public bool? RequestCanWriteInDirectory(string dir)
        {
            try
            {
                // An exception gives null; the dialog reads null as a permission error and false
                // as not writable.
                return _vmMain.SrvCanWriteInDirectory(dir);
            }
            catch (Exception ex)
            {
                _loggingService.Error(GetType(), MethodInfo.GetCurrentMethod().Name + " " + ex.Message);
                return null;
            }
        }

        private bool CmdCreateNewFolder_CanExecuted(object sender) { return _vmMain != null; }

        /// <summary>
        /// The placeholder becomes a real folder only when its Name changes. The reload that
        /// follows replaces it with the loaded list.
        /// </summary>
        private void CmdCreateNewFolder_Executed(object sender)
        {
            var dirInfo = new VmDirInfo
                              {
                                  Name = string.Empty,
                                  CountSubItems = 0,
                                  EditMode = VmDirInfo.EEditMode.Add
                              };
            dirInfo.PropertyChanged += NewDirInfo_PropertyChanged;
            _directories.Add(dirInfo);
            NotifyChanged(m => DirInfos);
        }

        private bool CmdDeleteFolder_CanExecuted(object sender) { return _vmMain != null; }

        private void CmdDeleteFolder_Executed(object sender)
        {
            if (_selectedFolder == null)
                return;

            _vmMain.SrvDeleteFolder(_selectedFolderName, _selectedFolder.Name);
            GetDirInfos(_selectedFolderName);
        }

        private bool CmdRenameFolder_CanExecuted(object sender) { return _vmMain != null; }

        private void CmdRenameFolder_Executed(object sender)
        {
            VmDirInfo di = _selectedFolder;
            if (di == null)
                return;

            // The clone must exist before editing starts, since the handler takes the old name
            // from it.
            _clonedDirInfo = new VmDirInfo(di);
            di.EditMode = VmDirInfo.EEditMode.Edit;
            di.PropertyChanged += NewDirInfo_PropertyChanged;
        }

        /// <summary>
        /// Acts only on Name changes of entries in an edit mode, creating or renaming inside the
        /// current folder and then reloading. EditMode is reset to null afterwards, so later Name
        /// changes on the same entry return early while the handler stays attached.
        /// </summary>
        private void NewDirInfo_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (Common.GetPropertyName((VmDirInfo di) => di.Name) == e.PropertyName)
            {
                var dirInfo = sender as VmDirInfo;
                if (dirInfo.EditMode == null)
                    return;

                if (dirInfo.EditMode == VmDirInfo.EEditMode.Add)
                {
                    _vmMain.SrvCreateNewFolder(_selectedFolderName, dirInfo.Name);
                    GetDirInfos(_selectedFolderName);
                }
                if (dirInfo.EditMode == VmDirInfo.EEditMode.Edit)
                {
                    _vmMain.SrvRenameFolder(_selectedFolderName, _clonedDirInfo.Name, dirInfo.Name);
                    GetDirInfos(_selectedFolderName);
                }
                _clonedDirInfo = null;
                dirInfo.EditMode = null;
            }
        }
    }
}
