using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace Valdano.Utilities.MVVM
{
	/// <summary>A view: its data context is its view model.</summary>
	public interface TiView
	{
		object DataContext { get; set; }
	}

	public interface TiViewModel
	{
		/// <summary>The view, untyped (a window for the main view model).</summary>
		object BaseView { get; }
	}

	public interface TiViewModel<out TView> : TiViewModel where TView : TiView
	{
		TView View { get; }
	}

	/// <summary>Base of the view models: sets itself as the data context of its view and raises PropertyChanged.</summary>
	public abstract class TcViewModel<TView> : TiViewModel<TView>, INotifyPropertyChanged where TView : TiView
	{
		protected TcViewModel(TView view)
		{
			View = view;
			if (view != null)
				view.DataContext = this;
		}

		public TView View { get; }

		public object BaseView => View;

		public event PropertyChangedEventHandler PropertyChanged;

		protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}

namespace Valdano.Utilities.MVVM.Commands
{
	/// <summary>A command that runs a delegate; CanExecute asks the optional predicate.</summary>
	public class TcDelegateCommand : ICommand
	{
		private readonly Action<object> execute;
		private readonly Func<object, bool> canExecute;

		public TcDelegateCommand(Action execute)
			: this(_ => execute(), null)
		{
		}

		public TcDelegateCommand(Action execute, Func<bool> canExecute)
			: this(_ => execute(), canExecute == null ? (Func<object, bool>)null : _ => canExecute())
		{
		}

		public TcDelegateCommand(Action<object> execute)
			: this(execute, null)
		{
		}

		public TcDelegateCommand(Action<object> execute, Func<object, bool> canExecute)
		{
			this.execute = execute ?? throw new ArgumentNullException(nameof(execute));
			this.canExecute = canExecute;
		}

		public event EventHandler CanExecuteChanged;

		public bool CanExecute(object parameter) => canExecute == null || canExecute(parameter);

		public void Execute(object parameter) => execute(parameter);

		public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
	}
}

namespace Valdano.Installation.Application
{
	/// <summary>Options every verb of the installation host accepts (none so far).</summary>
	public abstract class TcOptions
	{
	}
}
