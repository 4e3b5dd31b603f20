namespace Dorrivan.SharedGUI {
    using System.Linq.Expressions;
    using System.ComponentModel;
    

    /// <summary>
    /// Base class for all View models.
    /// </summary>
    public interface IVmBase : INotifyPropertyChanged
    {
        /// <summary>	Notifies the changed. </summary>
        /// <param name="property">	The property. </param>
        void NotifyChanged<TResult>(Expression<System.Func <IVmBase, TResult>> property);

        /// <summary>	Notifies the changed. </summary>
        /// <param name="propertyName">	Name of the property. </param>
        void NotifyChanged(string propertyName);

        /// <summary>	Notifies the changed. </summary>
        /// <param name="sender">		The sender. </param>
        /// <param name="propertyName">	Name of the property. </param>
        void NotifyChanged(object sender, string propertyName);
    }
}
