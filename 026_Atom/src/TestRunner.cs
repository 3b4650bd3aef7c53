/*
 * Finds and runs the tests in assemblies. GatherTests scans each fixture class, filtered by the
 * static Tag, for test, prefix and suffix methods and reports each one through Monitor. RunTests
 * then sorts the fixtures, renumbers the test ids, builds one instance per fixture and runs
 * prefix, test and suffix for each test. It reports every phase through Monitor, and a handler
 * that returns false ends the run at once. The static flags Regenerate, RunWindiff and StopTests
 * are shared with Assert and RunDiff.
 */
namespace Atom {
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

public class TestRunException : Exception
{
	public TestRunException (Exception innerExcept, string msg, params object[] args) : base (string.Format (msg, args), innerExcept) { }
	}

public class TestRunner
{
	public event TestRunMonitor Monitor;
	
	public TestRunner () {
		}
	
	public void CheckMethodSignature (MethodInfo method) {
		// The return type is compared by FullName; a test, prefix or suffix method with parameters
		// or a non-void return stops gathering with TestRunException.
		if (method.GetParameters().Length != 0) throw new TestRunException (null, "Method {0}.{1} cannot take any parameters", method.DeclaringType.FullName, method.Name);
		if (method.ReturnType.FullName != typeof(void).FullName) throw new TestRunException (null, "Method {0}.{1} should return void", method.DeclaringType.FullName, method.Name);
		}
		
	/// <summary>
	/// With no subscriber the run always continues; otherwise the handler's result decides, and
	/// every caller returns at once on false.
	/// </summary>
	private bool DoMonitor (Phase phase, string desc, int id) {
		if (Monitor == null) return true;
		return Monitor (this, phase, desc, id);
		}
		
	public int Fixtures { get { return mFixtures.Count; } }
	public int Tests {
		get {
			int n = 0;
			foreach (var fx in mFixtures) n += fx.mTests.Count;
			return n;
			}}
	public static bool Regenerate { get ; set ; }
	public static bool RunWindiff { get ; set ; }
	public static bool StopTests { get ; set ; }
	public static string WindiffPath { get ; set ; }
	public static string Tag { get; set; }
	
	public bool GatherTests (Assembly assy) {
		// Ids carry on after fixtures gathered by earlier calls: if the last fixture has midBase 1
		// and 3 tests, this call starts at 4.
		int idBase = 1;
		if (mFixtures.Count > 0) {
			var fxlast = mFixtures [mFixtures.Count-1];
			idBase = fxlast.midBase + fxlast.mTests.Count;
			}

		var minfos = new List<MethodInfo> ();
		foreach (var type in assy.GetTypes ()) {
			if (type.GetCustomAttributes (typeof (TestFixtureAttribute), true).Length != 0) {
				var attr = (TestFixtureAttribute) type.GetCustomAttributes (typeof (TestFixtureAttribute), true)[0];
				// When the static Tag is set, only fixtures whose Tag is exactly that value are
				// gathered.
				if (!string.IsNullOrEmpty (Tag) && attr.Tag != Tag) continue;
				var con = type.GetConstructor (Type.EmptyTypes);
				if (con == null) throw new TestRunException (null, "Fixture {0} has no public, default constructor", type.FullName);
				var fx = new Fixture () { mType = type, mCons = con, midBase = idBase };
				
				// Can assume everything is zero or null upon construction.
				if (!DoMonitor (Phase.GatherFixture, GetTestName (type), mFixtures.Count+1)) return false;
				foreach (var method in type.GetMethods (BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic)) {
					if (method.GetCustomAttributes (typeof (TestAttribute), false).Length != 0) {
						if (method.GetCustomAttributes (typeof (TestAttribute), false).Where (x => ((TestAttribute) x).OnlyThis).Count() != 0) {
							minfos.Add (method);
							}
						CheckMethodSignature (method);
						if (!DoMonitor (Phase.GatherTest, GetTestName (method), idBase++)) return false;

						fx.mTests.Add (method);
						}
					// If several methods carry the prefix or suffix attribute, the one seen last
					// replaces the others.
					if (method.GetCustomAttributes (typeof (TestPrefixAttribute), false).Length != 0) {
						CheckMethodSignature (method);
						fx.mPrefix = method;
						}
					if (method.GetCustomAttributes (typeof (TestSuffixAttribute), false).Length != 0) {
						CheckMethodSignature (method);
						fx.mSuffix = method;
						}
					}
				
				mFixtures.Add (fx); }}
		
		// minfos holds only the OnlyThis methods seen in this call. If there is exactly one, every
		// fixture whose type Name differs is dropped and the first remaining fixture keeps only
		// that method; if there are more, gathering fails.
		if (minfos.Count == 1) {
			mFixtures.RemoveAll (x => x.mType.Name != minfos.FirstOrDefault().DeclaringType.Name);
			mFixtures.FirstOrDefault().mTests.RemoveAll (x => x.Name != minfos.FirstOrDefault().Name);
		} else if (minfos.Count > 1) {
			throw new TestRunException (null,
				"\"OnlyThis\" flag set for methods {0} in fixture(s) {1}.",
				minfos.Select (x => x.Name).ToCSV(),
				minfos.Select (x => x.DeclaringType.Name).ToCSV()
				);
			}
		return true;
		}
	
	public Exception LastException { get { return mLastException; } }
	
	public enum Phase {
		GatherFixture,					// A monitor every time GatherTests encounters a fixture.
		GatherTest,						// A monitor each time GatherTests encounters a test.
		FixturePrefix,					// A monitor when each fixture starts to be run.
		TestPrefix,						// A monitor before calling a Prefix method (to showbanner).
		TestExecute,					// A monitor before each test is actually executed.
		TestSuffix,						// A monitor after calling a Suffix method (to undo a banner).
		FixtureSuffix,					// A monitor at the end of each fixture.
		FixtureCrash,					// A monitor when a fixture prefix action throws an exception.
		TestCrash,						// A monitor when a test throws an unexpected exception.
		TestFailed,						// A monitor when a test an assert that failed, or expected an exception that didn't occur.
		TestPassed,						// A monitor when a test passed all asserts.
		TestSkip,						// A monitor when a test says Skip.
		RunComplete						// A monitor at the end of RunTests.  This is never optional.
		}
	
	public void RunTests () {
		if (mFixtures.Count > 0) {
			// Fixtures are sorted by Order and then by display name, and ids are renumbered so
			// they run consecutively in that order.
			mFixtures = mFixtures
				.OrderBy (x => (x.mType.GetCustomAttributes (typeof (TestFixtureAttribute), true)[0] as TestFixtureAttribute).Order)
				.ThenBy (x => GetTestName (x.mType))
				.ToList ();
			int idBase = 1;
			mFixtures.ForEach (x => { x.midBase = idBase; idBase += x.mTests.Count; });
			}

		// Cleared on each run, so a stop requested by RunDiff in an earlier run does not end this
		// one.
		StopTests = false;
			
		var expectations = new List<string> ();
		var expectationTags = new List<string> (); 
		for (int i=0; i < mFixtures.Count; i++) {
			var fx = mFixtures[i];
			
			var fxName = GetTestName (fx.mType);
			if (!DoMonitor (Phase.FixturePrefix, fxName, i+1)) return;
			
			object classInstance = null;
			// A constructor failure is reported as FixtureCrash, but the tests still run against a
			// null instance; an instance test then fails inside Invoke, which lands in the
			// TargetException handler as TestCrash.
			try { classInstance = fx.mCons.Invoke (null); } catch (Exception ex) {
				mLastException = ex;
				if (!DoMonitor (Phase.FixtureCrash, fxName, i)) return;
				}
			
			for (int j=0; j < fx.mTests.Count; j++) {
				var id = j + fx.midBase;
				var mi = fx.mTests [j];
				var miName = GetTestName (mi);
				var attr = (TestAttribute) mi.GetCustomAttributes (typeof (TestAttribute), false)[0];
				// A skipped test reports TestExecute and then TestSkip, and its prefix and suffix
				// are not run.
				if (attr.Skip) {
					if (!DoMonitor (Phase.TestExecute, miName, id)) return;
					if (!DoMonitor (Phase.TestSkip, miName, id)) return;
					continue;
					}
				if (fx.mPrefix != null) {
					if (!DoMonitor (Phase.TestPrefix, miName, id)) return;
					// A prefix failure is reported as TestCrash, but the test itself still runs.
					try { fx.mPrefix.Invoke (classInstance, null); } catch (Exception ex) {
						mLastException = ex;
						if (!DoMonitor (Phase.TestCrash, miName, id)) return;
						}}
				
				if (!DoMonitor (Phase.TestExecute, miName, id)) return;
				bool testFailed = false;
				try {
					expectations.Clear ();
					expectationTags.Clear ();
					var assertArgsAttr = mi.GetCustomAttributes (typeof (ExpectedExceptionAttribute), false);
					foreach (object expectation in assertArgsAttr) {
						var sp = (ExpectedExceptionAttribute) expectation;
						expectations.Add (sp.TypeName);
						if (!string.IsNullOrEmpty (sp.TestTag))
							expectationTags.Add (((ExpectedExceptionAttribute) expectation).TestTag);
						}
					mi.Invoke (classInstance, null);
					} catch (TargetInvocationException ex) {
						mLastException = ex.InnerException;
						if (mLastException is AssertFailedException) {
							if (!DoMonitor (Phase.TestFailed, miName, id)) return;
							// With RunWindiff set, a failed assert ends RunTests at once, skipping
							// the suffix, the remaining tests and the RunComplete report.
							if (TestRunner.RunWindiff) return;
						} else {
							// Example: an expectation of System.ArgumentException with TestTag "A"
							// passes only if the thrown ArgumentException has Data["TestTag"]
							// equal to "A"; with "B" it is reported as TestCrash.
							bool passed = expectations.Contains (mLastException.GetType().FullName);
							if (passed && expectationTags.Count > 0) {
								var testTag = Convert.ToString (mLastException.Data [ "TestTag" ]);
								passed = expectationTags.Contains (testTag);
								}
							if (passed) {
								if (!DoMonitor (Phase.TestPassed, miName, id)) return;
							} else {
								if (!DoMonitor (Phase.TestCrash, miName, id)) return;
								}}
						// Here this flag means that an exception was thrown, even one that was
						// expected, so the "not thrown" check below is skipped.
						testFailed = true;
					} catch (TargetException ex) {
						mLastException = ex;
						if (!DoMonitor (Phase.TestCrash, miName, id)) return;
						testFailed = true;
						}
				if (!testFailed) {
					// The test returned normally, so any expected exception counts as a failure,
					// and only the first expected name is reported.
					if (expectations.Count > 0) {
						var msgs = new List<string> ();
						msgs.Add (string.Format ("Expected exception {0} not thrown", expectations[0]));
						mLastException = new AssertFailedException (msgs);
						if (!DoMonitor (Phase.TestFailed, miName, id)) return;
					} else {
						if (!DoMonitor (Phase.TestPassed, miName, id)) return;
						}}
				if (fx.mSuffix != null) {
					if (!DoMonitor (Phase.TestSuffix, miName, id)) return;
					try { fx.mSuffix.Invoke (classInstance, null); } catch (Exception ex) {
						mLastException = ex;
						if (!DoMonitor (Phase.TestCrash, miName, id)) return;
						}}
				// StopTests can be set by RunDiff during the test; the loop stops after the
				// suffix, and the fixture is still disposed before the outer loop stops.
				if (StopTests)
				{
					break;
				}}

			// FixtureSuffix is reported only for fixtures that implement IDisposable, just before
			// Dispose.
			if (classInstance is IDisposable) {
				if (!DoMonitor (Phase.FixtureSuffix, fxName, i)) return;
				try { ((IDisposable) classInstance).Dispose (); } catch (Exception ex) {
					mLastException = ex;
					if (!DoMonitor (Phase.TestCrash, fxName, i)) return;
					}}
			if (StopTests)
			{
				break;
			}}
			// RunComplete is sent with an empty description and id 0, and its result is ignored.
			DoMonitor (Phase.RunComplete, "", 0);
		}

	private List<Fixture> mFixtures = new List<Fixture> ();
	private Exception mLastException;

	/// <summary>
	/// Example: Name "Parser" with Tag "fast" gives "Parser [fast]"; with no Name the type's
	/// FullName is used and the Tag is left out.
	/// </summary>
	private string GetTestName (Type type) {
		var attr = (TestFixtureAttribute) type.GetCustomAttributes (typeof (TestFixtureAttribute), true)[0];
		if (attr.Name == null || attr.Name == "") return type.FullName;
		else {
			string name = attr.Name;
			if (attr.Tag != "") name += " [" + attr.Tag + "]";
			return name;
			}}

	private string GetTestName (MethodInfo method) {
		var attr = (TestAttribute) method.GetCustomAttributes (typeof (TestAttribute), true)[0];
		if (attr.Name == null || attr.Name == "") return string.Format ("{0}.{1}", method.DeclaringType.FullName, method.Name);
		else return attr.Name;
		}

	/// <summary>
	/// When RunWindiff is set, starts WindiffPath with both paths quoted and sets StopTests, so
	/// RunTests stops after the current test.
	/// </summary>
	public static void RunDiff (string file1, string file2) {
		if (!RunWindiff) return;
		System.Diagnostics.Process.Start (WindiffPath, string.Format ("\"{0}\" \"{1}\"", file1, file2));
		StopTests = true;
		}

	/// <summary>
	/// midBase is the id of the fixture's first test, and test j gets id midBase + j.
	/// </summary>
	private class Fixture {
		public Type mType;
		public int midBase;

		public ConstructorInfo mCons;
		public MethodInfo mPrefix;
		public MethodInfo mSuffix;
		public List<MethodInfo> mTests = new List<MethodInfo> ();
		}
	}

}
