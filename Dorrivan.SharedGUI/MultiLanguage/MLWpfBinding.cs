/*
 * Binding helpers of the language provider: the text key under which a property's display name is
 * looked up in the section "PropNames".
 */
using System.ComponentModel;
using System.Reflection;

namespace Dorrivan.MultiLanguage.WPF
{
    public static class MLWpfBinding
    {
        /// <summary>
        /// The DisplayName attribute of the property if it has one, otherwise the property's name.
        /// </summary>
        public static string GetPropName(PropertyInfo pi)
        {
            DisplayNameAttribute dn = (DisplayNameAttribute)pi.GetCustomAttribute(typeof(DisplayNameAttribute), true);
            return dn != null ? dn.DisplayName : pi.Name;
        }
    }
}
