/*
 * Declares a property bag that reads and writes values through IProperty handles and reports
 * changes through INotifyPropertyChanged.
 */
using System.ComponentModel;
using System.Linq;

namespace Dradetor
{
    /// <summary>
    /// Arbitrary properties bag
    /// </summary>
    public interface IBag : INotifyPropertyChanged
    {
        /// <summary>
        /// GetProp turns a property name into the handle that the getters and setters take.
        /// </summary>
        IProperty GetProp(string property);
        object Get(IProperty property);
        T Get<T>(IProperty property);
        void Set(IProperty property, object value);

        //get/set from remote proxy
        bool TryGet(IProperty property, out object value);
        bool TrySet(IProperty property, object value);
    }
}
