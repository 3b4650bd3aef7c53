/*
 * Assertion helpers for the test runner: each check builds a list of messages and throws
 * AssertFailedException, whose Message is the first entry. AreEqual and AreNotEqual share the
 * recursive Equal walk. It compares primitives and strings by value, arrays and lists element by
 * element, and other objects field by field through reflection, adding messages from the innermost
 * mismatch outward. The file checks read TestRunner.Regenerate to overwrite the test output
 * instead of comparing, and a text mismatch calls TestRunner.RunDiff.
 */
namespace Atom {
using System;
using System.Collections.Generic;

public class AssertFailedException : Exception
{
	private List<string> mMsgs;
	/// <summary>
	/// The base message is msgs[0], so the list must not be empty; Messages keeps every entry in
	/// the order it was added.
	/// </summary>
	public AssertFailedException (List<string> msgs) : base (msgs[0]) { mMsgs = msgs; }
	public List<string> Messages { get { return mMsgs; } }
	}

public class Assert
{
	public static void AreEqual (object a, object b) { AreEqual (a, b, ""); }
	/// <summary>
	/// Example: two Foo objects whose int[] field x differs at index 1 (2 against 3) give Messages
	/// of "Expected &lt;2&gt;, actual &lt;3&gt;", "Arrays differ at [1]", "Differing Foo.x", then
	/// the formatted msg if it is not empty.
	/// </summary>
	public static void AreEqual (object a, object b, string msg, params object[] args) {
		List<string> msgs = new List<string> ();
		// The visited sets are new for each call, so cycle tracking never carries over between
		// assertions.
		var aVisited = new HashSet<object> ();
		var bVisited = new HashSet<object> ();
		if (!Equal (a, b, ref msgs, ref aVisited, ref bVisited)) {
			if ((msg = string.Format (msg, args)).Length > 0) msgs.Add (msg);
			throw new AssertFailedException (msgs);
			}
		}

	public static void AreClose (double a, double b, double fThreshold) { AreClose (a, b, fThreshold, ""); }
	public static void AreClose (double a, double b, double fThreshold, string msg, params object[] args) {
		// Fails only when the gap is larger than fThreshold, so a gap equal to it passes: 1.0 and
		// 1.25 with a threshold of 0.25 pass.
		if (Math.Abs (a - b) > fThreshold) {
			List<string> msgs = new List<string> ();
			msgs.Add (string.Format ("Assert.AreClose failed: {0} and {1} are not within {2}", a, b, fThreshold));
			if ((msg = string.Format (msg, args)).Length > 0) msgs.Add (msg);
			throw new AssertFailedException (msgs);
			}
		}

	/// Note that the streams are compared in their entirety, from the beginning.
	public static void AreEqual (System.IO.Stream stm1, System.IO.Stream stm2) {
		// Lengths are checked first, so the byte arrays below reach the element-by-element
		// comparison only when their sizes match.
		AreEqual (stm1.Length, stm2.Length, "Stream sizes different");
		var p1 = new byte[stm1.Length];
		var p2 = new byte[stm2.Length];
		stm1.Read (p1, 0, (int)stm1.Length);
		stm2.Read (p2, 0, (int)stm2.Length);
		// byte[] goes through the array branch of Equal, so a mismatch reports the first differing
		// index as "Arrays differ at [i]".
		AreEqual (p1, p2, "Stream contents different");
		}
	public static void AreNotEqual (object a, object b) { AreNotEqual (a, b, ""); }
	public static void AreNotEqual (object a, object b, string msg, params object[] args) {
		List<string> msgs = new List<string> ();
		var aVisited = new HashSet<object> ();
		var bVisited = new HashSet<object> ();
		// Passes only when Equal finds a difference; any mismatch messages Equal added are then
		// thrown away, because nothing is thrown.
		if (Equal (a, b, ref msgs, ref aVisited, ref bVisited)) {
			msgs.Add (string.Format ("Assert.AreNotEqual failed; value<{0}>.", a));
			if ((msg = string.Format (msg, args)).Length > 0) msgs.Add (msg);
			throw new AssertFailedException (msgs);
			}
		}

	// The args arguments are used in a string.Format call to construct the returned error message.
	public static void AreSame (object a, object b) { AreSame (a, b, ""); }
	public static void AreSame (object a, object b, string msg, params object[] args) {
		// This compares references, so two boxed copies of one value, such as AreSame(5, 5), fail
		// here.
		if (a != b) {
			List<string> msgs = new List<string> ();
			msgs.Add (string.Format ("Assert.AreSame failed; different <{0}>", a.GetType().Name));
			if ((msg = string.Format (msg, args)).Length > 0) msgs.Add (msg);
			throw new AssertFailedException (msgs);
			}
		}

	// The lines in the two text files are compared individually.  The error message refers to the
	// line in the first file.  It's important not to impose line length limits.
	public static void AreTextFilesEqual (string reference, string testfile) {
		// There are three cases. With no reference but an existing test file, the test output
		// becomes the new reference. With Regenerate set or no test file, the reference overwrites
		// the test file. Otherwise the two files are compared line by line.
		if (!System.IO.File.Exists (reference) && System.IO.File.Exists (testfile))
			System.IO.File.Copy (testfile, reference);
		else if (TestRunner.Regenerate || !System.IO.File.Exists (testfile))
			System.IO.File.Copy (reference, testfile, true);
		else {
			// n is the 1-based number of the line just read, and it is reported on a mismatch.
			int n = 0;
			using (System.IO.StreamReader reader1 = new System.IO.StreamReader (reference)) {
				using (System.IO.StreamReader reader2 = new System.IO.StreamReader (testfile)) {
					while (true) {
						n++;
						string s1 = reader1.ReadLine ();
						string s2 = reader2.ReadLine ();
						if (s1 == null && s2 == null)
							break;
						// One file ended before the other; the files pass only when both readers
						// return null on the same pass.
						if (s1 == null || s2 == null) {
							List<string> msgs = new List<string> ();
							msgs.Add (string.Format ("Files different: {0} and {1} differing lengths", reference, testfile));
							// RunDiff acts only when RunWindiff is set, and in that case it also
							// sets StopTests before this failure is thrown.
							TestRunner.RunDiff (reference, testfile);
							throw new AssertFailedException (msgs);
							}
						if (s1 != s2) {
							List<string> msgs = new List<string> ();
							msgs.Add (string.Format ("Files different: {0} and {1} at line {2}", reference, testfile, n));
							TestRunner.RunDiff (reference, testfile);
							throw new AssertFailedException (msgs);
							}
						}
					}
				}
			}
		}

	public static void AreBinaryFilesEqual (string reference, string testfile, int skipprefix = 0) {
		// Unlike text files, no reference is seeded here: the reference is copied over the test
		// file when regenerating or when the test file is missing.
		if (TestRunner.Regenerate || !System.IO.File.Exists (testfile))
			System.IO.File.Copy (reference, testfile, true);
		else {
			byte[] arr1 = System.IO.File.ReadAllBytes (reference);
			byte[] arr2 = System.IO.File.ReadAllBytes (testfile);
			if (arr1.Length != arr2.Length) {
				List<string> msgs = new List<string> ();
				msgs.Add (string.Format (string.Format ("Files different: {0} and {1} differing lengths", reference, testfile)));
				throw new AssertFailedException (msgs);
				}
			// Bytes before skipprefix are ignored, but the lengths above must still match exactly;
			// the first differing offset is reported.
			for (int i=skipprefix; i < arr1.Length; i++) {
				if (arr1[i] != arr2[i]) {
					List<string> msgs = new List<string> ();
					msgs.Add (string.Format (string.Format ("Files different: {0} and {1} different at {2}", reference, testfile, i)));
					throw new AssertFailedException (msgs);
					}
				}}
		}

	public static void AreImageFilesEqual (string reference, string testfile) {
		AreBinaryFilesEqual (reference, testfile, 0);
		}

	private static bool Equal (object a, object b, ref List<string> msgs, ref HashSet<object> aVisited, ref HashSet<object> bVisited) {
		if (a == null && b == null) return true;				// Even though object.Equals would return true too.
		if (a == null || b == null) return false;
		if (a == b) return true;								// Handles primitives like ints.

		// Avoid infinite recursion on circular references.
		bool aFound = aVisited.Contains (a);
		bool bFound = bVisited.Contains (b);
		// A repeat seen on both sides counts as equal, which ends cycles. A repeat seen on only
		// one side means the two graphs have different shapes, and it fails without adding a
		// message.
		if (aFound != bFound) return false;
		if (aFound) return true;

		var atype = a.GetType ();
		var btype = b.GetType ();
		if (atype != btype) {
			msgs.Add (string.Format ("Types different: <{0}>, <{1}>", atype.Name, btype.Name));
			return false;
			}
		if (atype.BaseType == typeof (MulticastDelegate)) return true;

		// Only reference-type instances are recorded, and they are recorded before their contents
		// are compared, so a cycle back to an object still being compared hits the check above.
		if (atype.IsClass) {
			aVisited.Add (a);
			bVisited.Add (b);
			}

		// Primitives and strings are the leaves of the walk, and this is the only place the
		// "Expected/actual" message is made.
		if (atype.IsPrimitive || atype == typeof (string)) {
			if (!a.Equals (b)) {
				msgs.Add (string.Format ("Expected <{0}>, actual <{1}>", a, b));
				return false;
				}
			return true;
			} else if (atype.IsArray) {
				var aarr = (Array) a;
				var barr = (Array) b;
				int asize = aarr.GetElemCount();
				int bsize = barr.GetElemCount();
				if (asize != bsize) {
					msgs.Add (string.Format ("Array elem-counts different: <{0}>, <{1}>", asize, bsize));
					return false;
					}

				// GetSplitIndices fills split and bsplit with the indices for flat position i, and
				// these go to GetValue. If they differ, the counts match but the dimension lengths
				// do not, as with 2x3 against 3x2.
				int[] split = new int [aarr.Rank];
				int[] bsplit = new int [barr.Rank];
				for (int i=0; i < asize; i++) {
					aarr.GetSplitIndices (i, split);
					barr.GetSplitIndices (i, bsplit);
					for (int j=0; j < aarr.Rank; j++)
						if (split[j] != bsplit[j]) {
							msgs.Add (string.Format ("Array sizes different"));
							return false;
							}
					if (!Equal (aarr.GetValue (split), barr.GetValue (bsplit), ref msgs, ref aVisited, ref bVisited)) {
						var msg = "Arrays differ at [";
						for (int j=0; j < aarr.Rank; j++) {
							if (j > 0) msg += ",";
							msg += split[j];
							}
						msgs.Add (msg + "]");
						return false;
						}}
				return true;
				} else if (atype.GetInterface ("IList") != null) {
					var alist = (System.Collections.IList) a;
					var blist = (System.Collections.IList) b;
					if (alist.Count != blist.Count) {
						msgs.Add (string.Format ("List elem-counts different: <{0}>, <{1}>", alist.Count, blist.Count));
						return false;
						}

					for (int i=0; i < alist.Count; i++) {
						if (!Equal (alist[i], blist[i], ref msgs, ref aVisited, ref bVisited)) {
							msgs.Add (string.Format ("Lists differ at [<{0}>]", i));
							return false;
							}}
					return true;
					} else if (atype.IsClass || atype.IsValueType) {
						foreach (var field in atype.GetFields (System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public)) {
							if (!Equal (field.GetValue (a), field.GetValue (b), ref msgs, ref aVisited, ref bVisited)) {
								var msg = string.Format ("Differing {0}.{1}", atype.Name, field.Name);
								msgs.Add (msg);
								return false;
								}}}
					return true;
		}

	/// <summary>
	/// Unlike the other checks, this one takes no custom message.
	/// </summary>
	public static void True (bool value) {
		List<string> msgs = new List<string> ();
		if (!value) {
			msgs.Add ("Assert.True() failed");
			throw new AssertFailedException (msgs);
			}
		}
	}

}
