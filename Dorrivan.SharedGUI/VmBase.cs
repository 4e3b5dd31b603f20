/*
 * Raises PropertyChanged for bound view models in three ways: by a property name read from a
 * lambda, by a plain string, or on behalf of another sender. The lambda form reads the name from
 * the expression body, so that body must be a direct member access such as x => x.Name, or the
 * cast fails. Each form raises nothing when no handler is attached.
 */
#region

using System;
using System.Linq.Expressions;
using Dorrivan.Tools.Common;

#endregion

namespace Dorrivan.SharedGUI
{
    public abstract class VmBase : IVmBase, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// The field target applies NonSerialized to the event's hidden delegate field, so
        /// subscribers are not serialized along with the view model.
        /// </summary>
        [field: NonSerialized]
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        //notify dependent viewmodels
        public void NotifyChanged<TResult>(Expression<Func<IVmBase, TResult>> property)
        {
            //cast member expresion and get name of property
            var name = ((MemberExpression) property.Body).Member.Name;

            //notify changed
            if (PropertyChanged != null)
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }

        //notify dependent viewmodels
        public void NotifyChanged(string propertyName)
        {
            //notify changed
            if (PropertyChanged != null)
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// Passes the given sender instead of this, so listeners see another object as the source
        /// of the change.
        /// </summary>
        public void NotifyChanged(object sender, string propertyName)
        {
            //notify changed
            if (PropertyChanged != null)
                PropertyChanged(sender, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
}
