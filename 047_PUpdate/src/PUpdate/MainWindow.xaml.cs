/*
 * Main window that exposes its open instance through a static property.
 */
using System.Windows;

namespace PUpdate
{

	public partial class MainWindow : Window
	{
		public static MainWindow It { get; private set; }
		public MainWindow()
		{
			InitializeComponent();
			It = this;
			// Cleared on close, so the property never returns a closed window.
			this.Closed += (e, x) => It = null;
		}

	}
}
