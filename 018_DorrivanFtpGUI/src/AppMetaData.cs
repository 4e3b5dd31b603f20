/*
 * Declares the result values of a validation step and part of the main view model: the tab-index
 * enum and the rebuilding of a table that maps each editable property name to its display name in
 * the current language. The table is emptied and filled again in full, so it can be rebuilt
 * whenever the language changes.
 */
namespace Dorrivan.FtpGUI
{
    using Microsoft.WindowsAPICodePack.Shell;

    using Dorrivan.FtpServer;
    using Dorrivan.SharedGUI;
    using Dorrivan.Services.CommonInterfaces;
    using Dorrivan.Tools.Files;
    using Dorrivan.Services.LoggingService;
    using Dorrivan.Services.ConfigService;
    
    using AccessRights = Dorrivan.AccessRightsLibrary.AccessRights;
    using Dorrivan.Tools;
    using Dorrivan.Tools.Common;
    using Dorrivan.AutoUpdateLib;
    using Dorrivan.MultiLanguageLib.Wpf;
    using System.Windows.Controls;
    using System.Windows;
    using Dorrivan.Wpf;

    /// <summary>
    /// Validation output
    /// </summary>
    public enum EValidationResult
    {
        /// <summary>
        /// All relevant data checked
        /// </summary>
        Finished,

        /// <summary>
        /// Apply subfolder changes 
        /// </summary>
        ApplyChanges 
    }

    /// <summary>
    /// Main program logic
    /// </summary>
    public partial class MainViewModel : DorrivanModelBase
    {
        #region Enums
        /// <summary>
        /// Main functions (tab index)
        /// </summary>
        public enum EMainFunctions
        {
            /// <summary>
            /// Each value equals a tab index, so Server selects the first tab and Settings the
            /// second.
            /// </summary>
            Server=0,
            Settings=1
        }
        #endregion Enums
        #region Methods

        /// <summary>
        /// Update display property names dependent on the current language 
        /// </summary>
        private void UpdateDisplayInfos()
        {
            // Clearing first removes entries for names that are no longer editable, so the table
            // always holds exactly the current editable names.
            _dislayPropertyNameTable.Clear();
            foreach (string s in this._editablePropNames)
            {
                string txt = MLWpfBinding.GetPropName(this.PropertyProperties[s]);
                // If the "PropNames" section has no entry for txt, the untranslated txt is stored,
                // so every editable name still gets a display entry.
                _dislayPropertyNameTable[s] = App.MLProv.HasValue("PropNames", txt) ? App.MLProv.GetValue("PropNames", txt) : txt;
            }
        }
        #endregion Methods
    }
}
