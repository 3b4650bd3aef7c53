/*
 * Finds one subset of a list of integers whose sum equals a target by depth-first search, stopping
 * at the first match. sum_up starts with an empty partial list. Each level adds each later number
 * in turn and backs out once the sum passes the target. On a match it stores the subset in Result
 * and sets targetFound, after which the pending calls return.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace SolroVia
{
    class DetermineCombination
    {
        public List<int> Result = new List<int>();
        public bool targetFound = false;

        public void sum_up_recursive(List<int> numbers, int target, List<int> part)
        {
            if (targetFound) return;
            int s = 0;
            try
            {
                foreach (var x in part) s += x;

                if (s == target)
                {
                    this.Result = part;
                    targetFound = true;
                }
                if (s > target)
                    return;

                for (int i = 0; i < numbers.Count; i++)
                {
                    List<int> remaining = new List<int>();
                    int n = numbers[i];


                    // Only numbers after position i are passed down, so each subset is tried once;
                    // e.g. {3,5,2} with target 7 tries [3], [3,5] (cut at 8), [3,2], [5], then
                    // finds [5,2].
                    for (int j = i + 1; j < numbers.Count; j++) remaining.Add(numbers[j]);
                    List<int> partRec = new List<int>(part);
                    partRec.Add(n);
                    if (targetFound) return;
                    sum_up_recursive(remaining, target, partRec);

                }
            }
            catch (Exception m)
            {
                MessageBox.Show(m.Message);
            }
        }

        public void sum_up(List<int> numbers, int target)
        {
            sum_up_recursive(numbers, target, new List<int>());
        }
    }
}
