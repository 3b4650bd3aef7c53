/*
 * Solves a package-installation satisfiability problem built from typed clauses over signed
 * integer literals. Clauses and preinstalled or autoinstalled package lists are added first; Solve
 * then sizes its arrays from the largest variable seen, marks the first entry of each package list
 * and applies unary clauses. It alternates unit propagation, over a queue of the clauses touched
 * by each assignment, with guesses made from an open clause. On a conflict it backtracks one
 * decision level and adds a two-literal learnt clause. Reasoned deductions, plus any failure still
 * recorded at the end, collect in Deductions, and Solve returns the decision levels or null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Valdano.Installation.DependencyResolver.SatSolver
{
	internal sealed class Problem
	{
		/// <summary>
		/// Solve throws once its main loop counter passes this bound instead of searching further.
		/// </summary>
		private const int maxIterations = 500;

		private readonly List<Clause> clauses = new List<Clause>();
		/// <summary>
		/// Maps each variable to every clause mentioning it, so an assignment requeues only those
		/// clauses through EnqueueAffected.
		/// </summary>
		private readonly Dictionary<int, List<Clause>> affected = new Dictionary<int, List<Clause>>();
		/// <summary>
		/// Worklist for unit propagation; Backtrack empties it before undoing a level.
		/// </summary>
		private readonly UniqueQueue<Clause> toProcess = new UniqueQueue<Clause>();

		/// <summary>
		/// The first element of each array is the package currently held; later nonzero elements
		/// are alternatives that TryUpgrade can swap in, zeroing the slot it took.
		/// </summary>
		private readonly List<int[]> preinstalled = new List<int[]>();
		private readonly List<int[]> autoinstalled = new List<int[]>();
		/// <summary>
		/// One list per decision level: a guess level starts with the guessed literal and gathers
		/// the literals deduced after it, while the bottom level starts with the sentinel 0 that
		/// stops Backtrack.
		/// </summary>
		private readonly Stack<List<int>> decisions = new Stack<List<int>>();

		/// <summary>
		/// Indexed by variable number, so Solve sizes it to the largest variable plus one.
		/// </summary>
		private Variable[] variables;
		/// <summary>
		/// Last literal Guess tried for each variable, 0 when untried; a second guess flips the
		/// sign and a third gives up.
		/// </summary>
		private int[] guesses;

		/// <summary>
		/// Only the first failure is kept, until a successful guess clears it through
		/// RemoveFailure.
		/// </summary>
		private Deduction? failure;

		public List<Deduction> Deductions { get; } = new List<Deduction>();

		/// <summary>
		/// Clauses must be added before Solve, which sizes the arrays from them; a clause listing a
		/// variable twice is indexed twice under it.
		/// </summary>
		public void AddClause(Clause clause)
		{
			clauses.Add(clause);
			foreach (var literal in clause.AllLiterals)
			{
				var variable = GetVariable(literal);
				if (!affected.ContainsKey(variable))
					affected.Add(variable, new List<Clause>());

				affected[variable].Add(clause);
			}
		}

		public void AddPreinstalled(int[] items)
		{
			preinstalled.Add(items);
		}
		
		public void AddAutoinstalled(int[] items)
		{
			autoinstalled.Add(items);
		}

		public List<List<int>> Solve()
		{
			decisions.Clear();
			// The bottom level with sentinel 0 receives every deduction made before the first
			// guess.
			decisions.Push(new List<int> { 0 });

			int numClauses = clauses.Any() 
				? clauses.Max(c => c.GetMaxVariable())
				: 0;
			int numPreinstalled = preinstalled.Any() 
				? preinstalled.Max(x => x.Max(y => y))
				: 0;
			int numAutoinstalled = autoinstalled.Any() 
				? autoinstalled.Max(x => x.Max(y => y))
				: 0;
			// Example: clauses up to variable 8 and a preinstalled [10, 12] give n = 12 and arrays
			// of length 13.
			int n = Math.Max(Math.Max(numClauses, numPreinstalled), numAutoinstalled);

			variables = new Variable[n + 1];
			guesses = new int[n + 1];

			// Only the first element of each package list is marked, so alternatives stay unset;
			// autoinstalled marks run second, so a variable in both lists ends up AutoInstalled.
			foreach (var p in preinstalled.Select(a => a.First()))
				variables[p] = Variable.PreInstalled;

			foreach (var ai in autoinstalled.Select(a => a.First()))
				variables[ai] = Variable.AutoInstalled;

			// Unit clauses go into the bottom level without a reason, so they add no Deductions
			// entries.
			foreach (var uc in clauses.OfType<UnaryClause>())
				Deduce(uc.x1);

			int iteration = 0;
			int conflicts = 0;

			// ReSharper disable once RedundantAssignment
			// ReSharper disable once TooWideLocalVariableScope
			var solutionFound = true;

			while (iteration++ <= maxIterations)
			{
				var addedFailure = false;

				// A violated clause undoes the newest guess level, and a clause not yet satisfied
				// may force a literal through DeduceFrom.
				while (toProcess.Count > 0)
				{
					var clause = toProcess.Dequeue();
					if (IsKnownFalse(clause))
					{
						conflicts++;

						if (Backtrack(out var backtracked))
						{
							// The learnt clause pairs the negated first literal of the violated
							// clause with the negation of the guess just undone, which heads the
							// popped level.
							var learnt = new LearntClause(-clause.x1, -backtracked[0]);
							AddClause(learnt);
						}
						else
						{
							// Backtrack reached the bottom level, so the conflict cannot be
							// repaired.
							RecordFailure(clause);
							addedFailure = true;
							break;
						}
					}
					else if (!IsKnownTrue(clause))
					{
						DeduceFrom(clause);
					}
				}

				if (addedFailure)
				{
					// ReSharper disable once RedundantAssignment
					solutionFound = false;
					break;
				}

				// Satisfied and unrelated clauses are skipped; the first clause whose first
				// literal evaluates false wins at once, otherwise the last remaining candidate is
				// used.
				Clause nextClause = null;
				foreach (var clause in clauses)
				{
					if (IsKnownTrue(clause))
						continue;

					if (IsUnrelated(clause))
						continue;

					if (GetTruth(clause.x1).IsFalse)
					{
						nextClause = clause;
						break;
					}

					nextClause = clause;
				}

				// No open clause is left, so the current assignment is accepted.
				if (nextClause == null)
				{
					solutionFound = true;
					break;
				}

				// ReSharper disable once RedundantAssignment
				solutionFound = false;
				// A successful guess clears any earlier failure, because the search goes on from
				// it.
				if (GuessFrom(nextClause))
				{
					// currently there is no failure due to the guess
					RemoveFailure();
				}
				else
				{
					// upgrade not possible, guess not possible; let's record the conflict and deduce upgrades
					RecordFailure(nextClause);

					// shortcut
					if (nextClause is Requires dependency && dependency.groups.Length > 2 && dependency.groups[0].Length == 0)
					{
						// Deducing literal 0 records a Deduction pointing at 0 for each literal of
						// the dependency, then control falls through to the final break.
						Deduce(0, dependency);
					}
					else
					{
						// ReSharper disable once RedundantAssignment
						conflicts++;
						// On success the loop restarts from the restored state; the failure
						// recorded above stays until a later guess succeeds.
						if (Backtrack(out var backtracked))
							continue;
					}

					// backtrack failed, stop guessing
					RecordFailure(nextClause);
					break;
				}
			}

			if (iteration > maxIterations)
				throw new Exception($"Maximum number of iterations reached ({maxIterations})");

			if (failure != null)
				Deductions.Add(failure.Value);

			if (!solutionFound)
				return null;

            // Stack enumeration yields the newest decision level first and the bottom level,
            // headed by 0, last.
            return decisions.ToList();
		}

		/// <summary>
		/// Chooses a literal to assign for an open clause; false means nothing could be tried,
		/// which Solve treats as a failure.
		/// </summary>
		private bool GuessFrom(Clause clause)
		{
			switch (clause)
			{
				case UnaryClause uc:
				case PreventDowngrade pd:
				case MissingDependency md:
				case Fixes fx:
					return DeduceFrom(clause);
				case Conflicts conflict:
					{
						// When one side is preinstalled or autoinstalled and the other is being
						// installed, swapping the held package for an alternative is tried first,
						// in either orientation.
						var value = GetValue(conflict.x1);
						if (value.IsPreOrAutoInstalled)
						{
							value = GetValue(conflict.x2);
							if (value.WillBeInstalled)
							{
								if (TryUpgrade(conflict) == true)
									return true;
							}
						}

						value = GetValue(conflict.x1);
						if (value.WillBeInstalled)
						{
							value = GetValue(conflict.x2);
							if (value.IsPreOrAutoInstalled)
							{
								if (TryUpgrade(conflict) == true)
									return true;
							}
						}

						// Otherwise the literal on an unset or autoinstalled side is deduced,
						// provided the other side holds a real value; if both or neither side is
						// free, nothing is chosen.
						var value1 = GetValue(conflict.x1);
						var value2 = GetValue(conflict.x2);

						if (value1.IsNothing || value1.IsAutoInstalled)
						{
							if (value2.IsNothing || value2.IsAutoInstalled)
							{
								return false;
							}

							Deduce(conflict.x1, conflict);
							return true;
						}

						// value1 is defined, e.g. fix

						if (value2.IsNothing || value2.IsAutoInstalled)
						{
							if (value1.IsNothing || value1.IsAutoInstalled)
								return false;

							Deduce(conflict.x2, conflict);
							return true;
						}

						return false;
					}
				case Excludes exclusion:
					{
						if (DeduceFrom(exclusion))
							return true;

						// When propagation decides nothing, the preinstalled side's literal is
						// guessed while the other side is being installed, giving it a decision
						// level that backtracking can reverse.
						var value = GetValue(exclusion.x1);
						if (value.IsPreInstalled)
						{
							value = GetValue(exclusion.x2);
							if (value.WillBeInstalled)
							{
								Guess(exclusion.x1, exclusion);
								return true;
							}
						}

						value = GetValue(exclusion.x1);
						if (value.WillBeInstalled)
						{
							value = GetValue(exclusion.x2);
							if (value.IsPreInstalled)
							{
								Guess(exclusion.x2, exclusion);
								return true;
							}
						}

						return false;
					}
				case Requires dependency:
					{
						// x1 is the fallback when its variable is unset or autoinstalled, but the
						// first group-0 literal whose variable has no install or uninstall
						// decision takes priority. Example: x1 = 2 unset and groups[0] = {5, 6}
						// with 5 uninstalled give item 6.
						var item = 0;
						var itemVariable = variables[GetVariable(dependency.x1)];
						if (itemVariable.IsNothing || itemVariable.IsAutoInstalled)
							item = dependency.x1;

						foreach (var literal in dependency.groups[0])
						{
							if (variables[GetVariable(literal)].WillBeInstalled || variables[GetVariable(literal)].WillBeUninstalled)
								continue;

							item = literal;
							break;
						}

						// An item of 0 means no candidate, and Guess also refuses a variable whose
						// two signs were both tried.
						if (item == 0 || !Guess(item, clause))
							return false;
						return true;
					}

				default:
					throw new InvalidOperationException("Clause type " + clause.GetType().FullName + " is unsupported");
			}
		}

		private bool TryUpgrade(Clause clause)
		{
			// Takes the first held package whose negated literal occurs in the clause,
			// preinstalled lists before autoinstalled.
			var pair = preinstalled.FirstOrDefault(x => clause.ContainsLiteral(-x.First())) ?? autoinstalled.FirstOrDefault(x => clause.ContainsLiteral(-x.First()));
			// The first nonzero element after index 0 becomes the replacement. Example: pair [5,
			// 7, 9] gives 7 at index 1, and the array becomes [7, 0, 9], so a later upgrade would
			// take 9.
			var alternative = pair?.Select((val, idx) => new { val, idx }).Skip(1).FirstOrDefault(x => x.val != 0);
			if (alternative is null)
				return false;
			
			// The old package becomes unset and the alternative is guessed; clauses of both
			// variables are then requeued.
			variables[pair[0]] = Variable.Nothing;
			Guess(alternative.val, clause);
			EnqueueAffected(pair[0]);
			EnqueueAffected(alternative.val);

			pair[0] = alternative.val;
			pair[alternative.idx] = 0;

			return true;
		}

		/// <summary>
		/// Stores the first failure as a Deduction from the negated first literal to the clause's
		/// second literal, or to 0 for single-literal clauses and a Requires with an empty first
		/// group.
		/// </summary>
		private void RecordFailure(Clause reason)
		{
			if (failure != null)
				return;

			switch (reason)
			{
				case UnaryClause uc:
				case PreventDowngrade pd:
				case MissingDependency md:
					failure = new Deduction(-reason.x1, 0, reason);
					return;
				case Conflicts conflict:
					failure = new Deduction(-conflict.x1, conflict.x2, reason);
					return;
				case Excludes exclusion:
					failure = new Deduction(-exclusion.x1, exclusion.x2, reason);
					return;
				case Fixes fix:
					failure = new Deduction(-fix.x1, fix.x2, reason);
					return;
				case Requires depends:
					failure = new Deduction(-depends.x1, depends.groups[0].Length > 0 ? depends.groups[0][0] : 0, reason);
					return;
				case LearntClause learnt:
					failure = new Deduction(-learnt.x1, learnt.x2, reason);
					return;

				default:
					throw new InvalidOperationException("Clause type " + reason.GetType().FullName + " is unsupported");
			}
		}

		private void RemoveFailure()
		{
			failure = null;
		}

		/// <summary>
		/// Forces a literal when the clause leaves only one way to be met, and reports whether
		/// anything was deduced.
		/// </summary>
		private bool DeduceFrom(Clause clause)
		{
			switch (clause)
			{
				case UnaryClause uc:
				case PreventDowngrade pd:
				case MissingDependency md:
					{
						// Deduces only while the variable is unset or merely autoinstalled, so a
						// preinstalled or decided value is left alone.
						var value = GetValue(clause.x1);
						if (!value.IsNothing && !value.IsAutoInstalled)
							return false;

						Deduce(clause.x1, clause);
						return true;
					}

				case Conflicts conflict:
					{
						// Deduces x1 when its variable is unset and x2's has a value other than
						// autoinstalled; the mirrored case deduces x2.
						var value1 = GetValue(conflict.x1);
						var value2 = GetValue(conflict.x2);

						if (value1.IsNothing)
						{
							if (value2.IsNothing || value2.IsAutoInstalled)
							{
								return false;
							}

							Deduce(conflict.x1, conflict);
							return true;
						}

						// value1 is defined, e.g. fix

						if (value2.IsNothing)
						{
							if (value1.IsNothing || value1.IsAutoInstalled)
								return false;

							Deduce(conflict.x2, conflict);
							return true;
						}

						return false;
					}

				case Excludes exclusion:
					{
						// When one side is unset or only pre- or autoinstalled and the other is
						// being installed, the first side's literal is deduced.
						var value1 = GetValue(exclusion.x1);
						var value2 = GetValue(exclusion.x2);

						if (value1.IsNothing || value1.IsPreOrAutoInstalled)
						{
							if (!value2.WillBeInstalled)
								return false;

							Deduce(exclusion.x1, exclusion);
							return true;
						}

						if (value2.IsNothing || value2.IsPreOrAutoInstalled)
						{
							if (!value1.WillBeInstalled)
								return false;

							Deduce(exclusion.x2, exclusion);
							return true;
						}

						return false;
					}

				case LearntClause learnt:
					{
						// Same rule as Excludes: the free or held side is deduced once the other
						// side is being installed.
						var value1 = GetValue(learnt.x1);
						var value2 = GetValue(learnt.x2);

						if (value1.IsNothing || value1.IsPreOrAutoInstalled)
						{
							if (!value2.WillBeInstalled)
								return false;

							Deduce(learnt.x1, learnt);
							return true;
						}

						if (value2.IsNothing || value2.IsPreOrAutoInstalled)
						{
							if (!value1.WillBeInstalled)
								return false;

							Deduce(learnt.x2, learnt);
							return true;
						}

						return false;
					}

				case Fixes fix:
					{
						// If x2's variable is being uninstalled, x1 is deduced while x1's is still
						// undecided; if x1's is being installed, x2 is deduced while x2's is
						// undecided.
						var value1 = GetValue(fix.x1);
						var value2 = GetValue(fix.x2);

						if (value2.WillBeUninstalled)
						{
							if (value1.WillBeInstalled || value1.WillBeUninstalled)
							{
								return false;
							}

							Deduce(fix.x1, fix);
							return true;
						}

						if (value1.WillBeInstalled)
						{
							if (value2.WillBeUninstalled || value2.WillBeInstalled)
							{
								return false;
							}

							Deduce(fix.x2, fix);
							return true;
						}

						return false;
					}

				case Requires dependency:
					{
						var item = 0;
						var itemVariable = variables[GetVariable(dependency.x1)];
						if (itemVariable.IsNothing || itemVariable.IsAutoInstalled)
						{
							// All also returns true when there are no providers, so a dependency
							// with only empty groups deduces x1.
							var containsUninstalled = dependency.groups.SelectMany(x => x).All(l => variables[GetVariable(l)].WillBeUninstalled);
							if (containsUninstalled)
							{
								Deduce(dependency.x1, clause);
								return true;
							}

							// cannot deduce anything
							return false;
						}

						if (!itemVariable.WillBeInstalled)
						{
							// cannot deduce anything
							return false;
						}

						// With x1 being installed, each provider is scanned: uninstalled ones are
						// skipped, a true one means satisfied and a second free one means no unit.
						// Example: groups {{3, 4}} with 3 uninstalled and 4 unset deduce 4.
						foreach (var literal in dependency.groups.SelectMany(x => x))
						{
							if (variables[GetVariable(literal)].WillBeUninstalled)
								continue;

							if (variables[GetVariable(literal)].IsTrue)
								return false;

							if (item != 0)
								return false;

							item = literal;
						}

						// no free variables, provider unknown? 
						if (item == 0)
							return false;

						Deduce(item, clause);

						return true;
					}

				default:
					throw new InvalidOperationException("Clause type " + clause.GetType().FullName + " is unsupported");
			}
		}

		/// <summary>
		/// True for clauses that are no candidates for guessing, because no involved variable holds
		/// an install or uninstall decision.
		/// </summary>
		private bool IsUnrelated(Clause clause)
		{
			switch (clause)
			{
				case UnaryClause uc:
				case PreventDowngrade pd:
				case MissingDependency md:
					{
						var value = GetValue(clause.x1);
						return value.IsNothing || value.IsAutoInstalled;
					}

				case Conflicts conflict:
					{
						var value1 = GetValue(conflict.x1);
						var value2 = GetValue(conflict.x2);
						return (value1.IsNothing || value1.IsPreInstalled || value1.IsAutoInstalled) &&
								(value2.IsNothing || value2.IsPreInstalled || value2.IsAutoInstalled);
					}

				case Excludes exclusion:
					{
						var value1 = GetValue(exclusion.x1);
						var value2 = GetValue(exclusion.x2);
						return (value1.IsNothing || value1.IsPreInstalled || value1.IsAutoInstalled) &&
								(value2.IsNothing || value2.IsPreInstalled || value2.IsAutoInstalled);
					}

				case Fixes fix:
					{
						var value1 = GetValue(fix.x1);
						var value2 = GetValue(fix.x2);
						return (value1.IsNothing || value1.IsPreInstalled || value1.IsAutoInstalled) &&
								(value2.IsNothing || value2.IsPreInstalled || value2.IsAutoInstalled);
					}

				case Requires dependency:
					{
						// An unset x1 is unrelated and a decided x1 is related; for a pre- or
						// autoinstalled x1 the clause is related only when no provider is true and
						// some provider is being uninstalled.
						var itemVariable = GetValue(dependency.x1);
						if (itemVariable.IsNothing)
							return true;

						if (itemVariable.WillBeInstalled || itemVariable.WillBeUninstalled)
							return false;

						var values = dependency.groups.Select(x => x.Select(GetValue).ToList()).SelectMany(x => x).ToList();
						if (values.Any(x => x.IsTrue))
							return true;

						if (values.Any(x => x.WillBeUninstalled))
							return false;

						return true;
					}

				case LearntClause learnt:
					{
						var value1 = GetValue(learnt.x1);
						var value2 = GetValue(learnt.x2);
						return (value1.IsNothing || value1.IsPreInstalled || value1.IsAutoInstalled) &&
								(value2.IsNothing || value2.IsPreInstalled || value2.IsAutoInstalled);
					}

				default:
					throw new InvalidOperationException("Clause type " + clause.GetType().FullName + " is unsupported");
			}
		}

		private bool IsKnownTrue(Clause clause)
		{
			switch (clause)
			{
				case UnaryClause uc:
				case PreventDowngrade pd:
				case MissingDependency md:
					{
						var value = GetValue(clause.x1);
						// A negative literal is met by a false value; a positive one needs a true
						// value that is not merely autoinstalled.
						if (clause.x1 < 0 && value.IsFalse)
							return true;

						// ReSharper disable once ArrangeRedundantParentheses
						return (clause.x1 > 0 && value.IsTrue && !value.IsAutoInstalled);
					}

				case Conflicts conflict:
					return GetValue(conflict.x1).IsFalse || GetValue(conflict.x2).IsFalse;

				case Excludes exclusion:
					return GetValue(exclusion.x1).IsFalse || GetValue(exclusion.x2).IsFalse;

				case Fixes fix:
					// Unmet while x1 is being installed without x2; otherwise met unless x2 is
					// being uninstalled while x1 is not.
					if (GetValue(fix.x1).WillBeInstalled && !GetValue(fix.x2).WillBeInstalled)
						return false;

					return !GetValue(fix.x2).WillBeUninstalled || GetValue(fix.x1).WillBeUninstalled;

				case Requires dependency:
					// Met when x1's literal or a group-0 literal holds through an install or
					// uninstall decision; later groups are checked with IsTrue and IsFalse
					// instead.
					if ((dependency.x1 > 0 && variables[dependency.x1].WillBeInstalled) ||
						(dependency.x1 < 0 && variables[-dependency.x1].WillBeUninstalled))
					{
						return true;
					}

					foreach (var literal in dependency.groups[0])
					{
						if ((literal > 0 && variables[literal].WillBeInstalled) ||
							(literal < 0 && variables[-literal].WillBeUninstalled))
						{
							return true;
						}
					}

					foreach (var literal in dependency.groups.Skip(1).SelectMany(x => x))
					{
						if ((literal > 0 && variables[literal].IsTrue) ||
							(literal < 0 && variables[-literal].IsFalse))
						{
							return true;
						}
					}

					return false;

				case LearntClause learnt:
					return GetValue(learnt.x1).IsFalse || GetValue(learnt.x2).IsFalse;

				default:
					throw new InvalidOperationException("Clause type " + clause.GetType().FullName + " is unsupported");
			}
		}

		private bool IsKnownFalse(Clause clause)
		{
			switch (clause)
			{
				case UnaryClause uc:
				case PreventDowngrade pd:
				case MissingDependency md:
					{
						var value = GetValue(clause.x1);
						if (clause.x1 > 0 && value.IsFalse)
							return true;

						// ReSharper disable once ArrangeRedundantParentheses
						return clause.x1 < 0 && value.IsTrue && !value.IsAutoInstalled;
					}

				case Conflicts conflict:
					// Conflicts, Excludes and learnt clauses are violated only when both variables
					// are being installed, whatever the literal signs.
					return GetValue(conflict.x1).WillBeInstalled && GetValue(conflict.x2).WillBeInstalled;

				case Excludes exclusion:
					return GetValue(exclusion.x1).WillBeInstalled && GetValue(exclusion.x2).WillBeInstalled;

				case Fixes fix:
					// ReSharper disable once ArrangeRedundantParentheses
					return (GetValue(fix.x1).WillBeInstalled && GetValue(fix.x2).IsFalse) ||
							(GetValue(fix.x2).WillBeUninstalled && GetValue(fix.x1).WillBeInstalled);

				case Requires dependency:
					// Violated only when x1's literal and every provider literal are contradicted
					// by decisions; any undecided variable keeps the clause open.
					if ((dependency.x1 < 0 && !variables[-dependency.x1].WillBeInstalled) ||
						(dependency.x1 > 0 && !variables[dependency.x1].WillBeUninstalled))
					{
						return false;
					}

					foreach (var literal in dependency.groups.SelectMany(x => x))
					{
						if ((literal < 0 && !variables[-literal].WillBeInstalled) ||
							(literal > 0 && !variables[literal].WillBeUninstalled))
						{
							return false;
						}
					}

					return true;

				case LearntClause learnt:
					return GetValue(learnt.x1).WillBeInstalled && GetValue(learnt.x2).WillBeInstalled;

				default:
					throw new InvalidOperationException("Clause type " + clause.GetType().FullName + " is unsupported");
			}
		}

		private bool Backtrack(out List<int> backtracked)
		{
			// Pops the newest level even when it is the bottom one, and hands it out so Solve can
			// read the undone guess at index 0.
			toProcess.Clear();
			backtracked = decisions.Pop();
			if (backtracked[0] == 0)
				return false;

			// Every variable of the level, guessed and deduced alike, is reset and its clauses
			// requeued; guesses keeps its memory, so the next Guess flips the sign.
			foreach (var l in backtracked)
			{
				var i = GetVariable(l);
				variables[i] = Variable.Nothing;
				EnqueueAffected(i);
			}

			return true;
		}

		private static int GetVariable(int i)
		{
			return i >= 0
				? i
				: -i;
		}

		/// <summary>
		/// Example for variable 5: the first Guess(5) tries 5, after a backtrack Guess(5) sees 5
		/// stored and tries -5, and a third call sees -5, clears the memory and returns false.
		/// </summary>
		private bool Guess(int literalToGuess, Clause reason)
		{
			var variable = GetVariable(literalToGuess);
			var result = guesses[variable];
			int lit;

			if (result == 0)
			{
				lit = literalToGuess;
			}
			else if (result == literalToGuess)
			{
				lit = -literalToGuess;
			}
			else
			{
				guesses[variable] = 0;
				return false;
			}

			// Each guess opens a new decision level headed by the guessed literal.
			decisions.Push(new List<int> { lit });
			guesses[variable] = lit;
			variables[variable] = lit < 0
				? Variable.Uninstall
				: Variable.Install;

			EnqueueAffected(variable);

			return true;
		}

		private void Deduce(int literal)
		{
			Deduce(literal, null);
		}
		private void Deduce(int literal, Clause reason)
		{
			// Adding the literal to the newest level lets Backtrack undo it along with that
			// level's guess.
			decisions.Peek().Add(literal);
			var variable = GetVariable(literal);
			variables[variable] = literal < 0
				? Variable.Uninstall
				: Variable.Install;

			EnqueueAffected(variable);

			if (reason is null)
				return;

			// Each other literal of the reason yields a Deduction from its negation to the deduced
			// literal. Example: reason literals {3, -7} deducing -7 record (-3, -7).
			foreach (var lit in reason.AllLiterals)
			{
				if (lit != literal)
					Deductions.Add(new Deduction(-lit, literal, reason));
			}
		}

		private void EnqueueAffected(int variable)
		{
			if (affected.ContainsKey(variable))
			{
				foreach (var clause in affected[variable])
				{
					toProcess.Enqueue(clause);
				}
			}
		}

		private Variable GetValue(int literal)
		{
			var variable = GetVariable(literal);
			return variables[variable];
		}

		private Variable GetTruth(int literal)
		{
			var variable = GetVariable(literal);
			var value = variables[variable];
			// Unset and autoinstalled variables read as Nothing, so Solve's check on a clause's
			// first literal ignores them.
			if (value.IsNothing || value.IsAutoInstalled)
				return Variable.Nothing;

			return (literal < 0) != value.IsFalse
				? value.Negate
				: value;
		}

		public override string ToString()
		{
			// Renders the clauses as a conjunction, one per line, with each line after the first
			// prefixed by "& ".
			var sb = new StringBuilder();

			if (clauses.Any())
			{
				sb.AppendLine(clauses.First().ToString());
				foreach (var clause in clauses.Skip(1))
					sb.Append("& ").AppendLine(clause.ToString());
			}

			return sb.ToString();
		}

		public string ToString(Func<int, string> variableToString)
		{
			// Same clause layout with names from variableToString, then the package lists, where a
			// package with alternatives prints as its first element followed by the rest in
			// parentheses.
			var sb = new StringBuilder();

			void DumpPackages(List<int[]> packages, string headline)
			{
				if (!packages.Any())
					return;

				sb.AppendLine();
				sb.AppendLine(headline);
				foreach (var f in packages)
				{
					if (f.Length > 1)
					{
						sb.Append(variableToString(f[0])).Append(" (")
							.Append(string.Join(", ", f.Skip(1).Select(variableToString).ToArray()))
							.Append(")").Append(Environment.NewLine);
					}
					else
					{
						sb.AppendLine(variableToString(f[0]));
					}
				}
			}

			if (clauses.Any())
			{
				sb.AppendLine(clauses.First().ToString(variableToString));
				foreach (var clause in clauses.Skip(1))
					sb.Append("& ").AppendLine(clause.ToString(variableToString));
			}
			DumpPackages(preinstalled, "Preinstalled Packages:");
			DumpPackages(autoinstalled, "AutoInstalled Packages:");

			return sb.ToString();
		}

	}
}
