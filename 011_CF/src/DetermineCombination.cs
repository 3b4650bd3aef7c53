/*
 * Finds the first combination of the given numbers whose sum equals the target, using a
 * depth-first search over subsets in index order. The instance method sum_up starts the search
 * with an empty partial list. The recursive method extends that list one element at a time. The
 * answer is left in the shared static fields ValueFound and Result.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace CF
{
    internal class DetermineCombination
    {
        /// <summary>
        /// Once set, every level of the recursion checks it and unwinds without trying more
        /// branches. Nothing here clears it or Result, so a later search starts from whatever an
        /// earlier one left.
        /// </summary>
        public static bool ValueFound = false;
        public static List<int> Result = new List<int>();

        /// <summary>
        /// Worked example: numbers [3,5,2], target 7. The search tries [3,5] (8, pruned) and then
        /// [3,2] (5). It then tries [5,2], which sums to 7, so Result receives 5 and 2.
        /// </summary>
        protected static void sum_up_recursive(ref List<int> numbers, int target, ref List<int> part)
        {
            if (ValueFound)
            {
            }
            else
            {
                int s = 0;
                try
                {
                    if (part.Count > 1) Console.WriteLine(s);
                    foreach (int i in part)
                    {
                        // checked makes an int overflow throw an OverflowException, which the
                        // catch below reports instead of letting the sum wrap.
                        s = checked(s + i);
                    }
                    if (s == target)
                    {
                        foreach (int i in part)
                        {
                            Result.Add(i);
                            Console.WriteLine("Value " + i.ToString());
                        }
                        ValueFound = true;
                    }
                    // Stops extending a branch whose sum already passes the target.
                    if (s > target)
                    {
                        return;
                    }
                    for (int ii = 0; ii <= numbers.Count - 1; ii++)
                    {
                        List<int> remaining = new List<int>();

                        int n = numbers[ii];
                        // Only elements after index ii go forward, so each element is used at most
                        // once and no combination is visited twice in a different order.
                        for (int jj = ii + 1; jj <= numbers.Count - 1; jj++)
                        {
                            remaining.Add(numbers[jj]);
                        }
                        List<int> numbers1 = new List<int>(part);

                        numbers1.Add(n);

                        if (ValueFound)
                        {
                            return;
                        }
                        else
                        {
                            sum_up_recursive(ref remaining, target, ref numbers1);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Each recursion level has its own catch, so a failure shows a message and
                    // ends only that branch.
                    MessageBox.Show("Exception " + ex.Message);
                }
            }
        }

        public void sum_up(ref List<int> numbers, int target)
        {
            List<int> part = new List<int>();
            sum_up_recursive(ref numbers, target, ref part);
        }
    }
}
