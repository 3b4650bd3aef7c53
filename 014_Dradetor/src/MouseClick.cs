using System;
using System.Windows;
using System.Windows.Input;

namespace Dradetor
{
	/// <summary>Calls single on the first left click of an element and dbl on a double click.</summary>
	internal class MouseClick
	{
		public MouseClick(FrameworkElement elem, Action<FrameworkElement> single, Action<FrameworkElement> dbl)
		{
			elem.MouseLeftButtonDown += (a, e) => {
				if (e.ClickCount == 1) single?.Invoke(elem);
				else if (e.ClickCount == 2) dbl?.Invoke(elem);
			};
		}
	}
}
