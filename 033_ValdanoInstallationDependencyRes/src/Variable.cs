namespace Valdano.Installation.DependencyResolver.SatSolver
{
	/// <summary>
	/// The state of one package variable: undecided (Nothing), present before the run
	/// (PreInstalled, AutoInstalled) or decided by the solver (Install, Uninstall). The default
	/// value is Nothing.
	/// </summary>
	internal struct Variable
	{
		private enum State
		{
			Nothing = 0,
			Install,
			Uninstall,
			PreInstalled,
			AutoInstalled,
		}

		private readonly State state;

		private Variable(State state)
		{
			this.state = state;
		}

		public static Variable Nothing => new Variable(State.Nothing);
		public static Variable Install => new Variable(State.Install);
		public static Variable Uninstall => new Variable(State.Uninstall);
		public static Variable PreInstalled => new Variable(State.PreInstalled);
		public static Variable AutoInstalled => new Variable(State.AutoInstalled);

		public bool IsNothing => state == State.Nothing;
		public bool IsPreInstalled => state == State.PreInstalled;
		public bool IsAutoInstalled => state == State.AutoInstalled;
		public bool IsPreOrAutoInstalled => IsPreInstalled || IsAutoInstalled;
		public bool WillBeInstalled => state == State.Install;
		public bool WillBeUninstalled => state == State.Uninstall;

		/// <summary>The package is there after the run as things stand: installed now or to be installed.</summary>
		public bool IsTrue => state == State.Install || IsPreOrAutoInstalled;

		/// <summary>The package is decided to be absent.</summary>
		public bool IsFalse => state == State.Uninstall;

		/// <summary>The opposite decision; Nothing stays Nothing.</summary>
		public Variable Negate
		{
			get
			{
				if (IsNothing)
					return Nothing;
				return IsTrue ? Uninstall : Install;
			}
		}

		public override string ToString()
		{
			return state.ToString();
		}
	}
}
