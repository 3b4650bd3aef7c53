using System;
using System.ComponentModel;

namespace Dradetor
{
	/// <summary>
	/// Generic strategy for displaying progress for a long-running task in a GUI.
	/// </summary>
	/// 
	/// <remarks>
	/// The "Model" in the Model-View-View Model architecture for the GUI.
	/// </remarks>
	public interface IProgressMeter : INotifyPropertyChanged, IDisposable, IProgress<int>
	{
		/// <summary>
		/// The command is expected to be built from Cancel, so the view can ask whether cancelling
		/// is possible and then do it.
		/// </summary>
		public RelayCommand CancelCommand { get; }

		public bool Cancellable { get; set; }

		/// <summary>
		/// With execute false this only reports whether cancelling would succeed and changes
		/// nothing.
		/// </summary>
		public bool Cancel(bool execute = true);

		public bool IsOpen { get; set; }

		public bool IsIndeterminate { get; set; }

		public int Maximum { get; set; }

		public int Value { get; set; }

		public string Prompt { get; set; }

	}
}
