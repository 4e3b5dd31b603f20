/*
 * Part of the main view model: the rebuilding of a table that maps each editable property name to
 * its display name in the current language. The table is emptied and filled again in full, so it
 * can be rebuilt whenever the language changes.
 */
namespace Dorrivan.FtpGUI
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;

    using Dorrivan.FtpServer;
    using Dorrivan.SharedGUI;
    using Dorrivan.Services.CommonInterfaces;
    using Dorrivan.Tools.Files;
    using Dorrivan.Services.LoggingService;
    
    using AccessRights = Dorrivan.AccessRightsLib.AccessRightsFactory;
    using Dorrivan.Tools;
    using Dorrivan.Tools.Common;
    using Dorrivan.MultiLanguage.WPF;
    using System.Windows.Controls;
    using System.Windows;
    using Dorrivan.Wpf;

    /// <summary>
    /// Main program logic
    /// </summary>
    public partial class MainViewModel
    {
        #region Fields
        /// <summary>
        /// Display name of each editable property in the current language (key: property name).
        /// </summary>
        private readonly Dictionary<string, string> _displayPropertyNameTable = new Dictionary<string, string>();
        #endregion Fields
        #region Properties
        /// <summary>
        /// Names of the public properties that have a public setter.
        /// </summary>
        private IEnumerable<string> _editablePropNames
        {
            get { return PropertyProperties.Values.Where(p => p.GetSetMethod() != null).Select(p => p.Name); }
        }

        /// <summary>
        /// The public instance properties of the view model by name.
        /// </summary>
        private Dictionary<string, PropertyInfo> PropertyProperties
        {
            get { return GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).GroupBy(p => p.Name).ToDictionary(g => g.Key, g => g.First()); }
        }
        #endregion Properties
        #region Methods

        /// <summary>
        /// Update display property names dependent on the current language 
        /// </summary>
        private void UpdateDisplayInfos()
        {
            // Clearing first removes entries for names that are no longer editable, so the table
            // always holds exactly the current editable names.
            _displayPropertyNameTable.Clear();
            foreach (string s in this._editablePropNames)
            {
                string txt = MLWpfBinding.GetPropName(this.PropertyProperties[s]);
                // If the "PropNames" section has no entry for txt, the untranslated txt is stored,
                // so every editable name still gets a display entry.
                _displayPropertyNameTable[s] = App.MLProv.HasValue("PropNames", txt) ? App.MLProv.GetValue("PropNames", txt) : txt;
            }
        }
        #endregion Methods
    }
}
