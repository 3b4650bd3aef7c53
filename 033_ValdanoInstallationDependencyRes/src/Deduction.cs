namespace Valdano.Installation.DependencyResolver.SatSolver
{
	/// <summary>
	/// One step of the explanation: Literal is deduced (or, for a failure, refused) because of
	/// Partner under the clause Reason. Partner is 0 when the clause has no other literal.
	/// </summary>
	internal struct Deduction
	{
		public Deduction(int literal, int partner, Clause reason)
		{
			Literal = literal;
			Partner = partner;
			Reason = reason;
		}

		public int Literal { get; }
		public int Partner { get; }
		public Clause Reason { get; }
	}
}
