/*
 * Watch takes a UI element to observe, and Unwatch takes no argument.
 */
using System.Windows;

namespace Dradetor
{
    public interface IObservableItems
    {
        void Watch(UIElement view);
        void Unwatch();
    }
}
