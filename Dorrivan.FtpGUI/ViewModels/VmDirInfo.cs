/*
 * One entry of the directory dialog: a folder name with the number of its sub items (null for
 * entries that are no folders, e.g. ".."), and the edit mode while it is created or renamed.
 */
using Dorrivan.SharedGUI;

namespace Dorrivan.FtpGUI.ViewModels
{
    public class VmDirInfo : VmBase
    {
        public enum EEditMode
        {
            Add,
            Edit
        }

        private int? _countSubItems;
        private EEditMode? _editMode;
        private string _name;

        public VmDirInfo()
        {
        }

        /// <summary>
        /// Copy constructor: takes the values, not the handlers.
        /// </summary>
        public VmDirInfo(VmDirInfo b)
        {
            _name = b._name;
            _countSubItems = b._countSubItems;
            _editMode = b._editMode;
        }

        public int? CountSubItems
        {
            get { return _countSubItems; }
            set
            {
                _countSubItems = value;
                NotifyChanged(m => CountSubItems);
            }
        }

        public EEditMode? EditMode
        {
            get { return _editMode; }
            set
            {
                _editMode = value;
                NotifyChanged(m => EditMode);
            }
        }

        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                NotifyChanged(m => Name);
            }
        }
    }
}
