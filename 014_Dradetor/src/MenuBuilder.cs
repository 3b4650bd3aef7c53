/*
 * Builds a WPF menu with fluent calls. A stack tracks the open submenu: Push opens a translated
 * item under the current one, Add and AddSep append to it, and Pop closes it.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Dradetor {
  /// <summary>
  /// Helper for building up a menu from virtual nodes, language aware
  /// </summary>
  public class MenuBuilder {
    Menu mMenu;
    Stack<MenuItem> mItems = new Stack<MenuItem>();

    public MenuBuilder(Menu menu) {
      mMenu = menu;
    }

    /// <summary>
    /// The first pushed item goes at the menu's top level; later ones nest under the item on top of
    /// the stack.
    /// </summary>
    public MenuBuilder Push(EGTag name) {
      var item = new MenuItem { Header = XLator.XL(name) };
      if(mItems.Count == 0) {
        mMenu.Items.Add(item);
      }
      else {
        mItems.Peek().Items.Add(item);
      }
      mItems.Push(item);
      return this;
    }

    /// <summary>
    /// Needs an open item: on an empty stack, Peek throws InvalidOperationException. Add needs the
    /// same.
    /// </summary>
    public MenuBuilder AddSep() {
      mItems.Peek().Items.Add(new Separator());
      return this;
    }

    public MenuBuilder Add(EGTag name, string tag, string gestureText = null) {
      var item = new MenuItem {
        Header = XLator.XL(name),
        Tag = tag,
        InputGestureText = gestureText
      };
      mItems.Peek().Items.Add(item);
      return this;
    }

    /// <summary>
    /// Pop detaches nothing; it only makes later calls add to the parent item.
    /// </summary>
    public MenuBuilder Pop() {
      mItems.Pop();
      return this;
    }
  }
}
