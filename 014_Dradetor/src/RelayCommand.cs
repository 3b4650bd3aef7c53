using System;
using System.Windows.Input;

namespace Dradetor
{
	// A RelayCommand is a read-only command whose CanExecute returns the value of a delegate.
	// See https://stackoverflow.com/questions/47820680/difference-between-relaycommand-and-delegatecommand-in-mvvm

	/// <summary>
	/// Use a method in a view model as a command in the view.
	/// </summary>
	/// <remarks>
	/// Adapted significantly to support cancellation.
	/// </remarks>
	public class RelayCommand : ICommand
	{
		private readonly Action<object?> mExecute;
		private readonly Func<object?, bool>? mCanExecute;

		/// <summary>
		/// Shared command that can never run, for controls that must stay disabled.
		/// </summary>
		public static readonly ICommand Disable = new RelayCommand(x => false);

		/// <summary>
		/// Use a method in a view model as a command in the view.
		/// </summary>
		public RelayCommand(Func<bool, bool> fn) :
			this(obj => fn(true), obj => fn(false)) { }

		/// <summary>
		/// Use a method in a view model as a command in the view.
		/// </summary>
		public RelayCommand(Action execute) : this(execute, null) { }

		/// <summary>
		/// Use a method in a view model as a command in the view.
		/// </summary>
		public RelayCommand(Action<object?> execute) : this(execute, null) { }

		/// <summary>
		/// Use a method in a view model as a command in the view.
		/// </summary>
		public RelayCommand(Action execute, Func<bool>? pred) :
			this(obj => execute(), pred == null ? null : obj => pred()) { }

		/// <summary>
		/// Use a method in your view model as a command in your view.
		/// </summary>
		public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute)
		{
			mExecute = execute;
			mCanExecute = canExecute;
		}

		/// <summary>
		/// Tells the view (WPF) whether the command can execute or not.
		/// </summary>
		/// <remarks>
		/// The framework sends the command when it wants to know.
		/// </remarks>
		public bool CanExecute(object? parameter = null)
		{
			try {
				// No predicate means always enabled; a predicate that throws disables the command
				// instead of failing in the view.
				return mCanExecute == null || mCanExecute(parameter);
			} catch (Exception) {
				return false;
			}

		}

		/// <summary>
		/// The framework calls Execute to carry out the command
		/// </summary>
		public void Execute(object? parameter = null)
		{
			mExecute?.Invoke(parameter);
		}

		/// <summary>
		/// Event raised when CanExecute value changes
		/// </summary>
		public event EventHandler? CanExecuteChanged {
			// Handlers go to CommandManager, so WPF requeries availability on its own input
			// events; nothing here raises the event directly.
			add		{ CommandManager.RequerySuggested += value; }
			remove	{ CommandManager.RequerySuggested -= value; }
		}
	}
}
