/*
 * Input validation helpers that return an error message when a check fails and null when it
 * passes. The length and digit checks treat null input as empty. The e-mail check runs the length
 * check before the pattern match, and the range checks compare against inclusive bounds.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Atom
{
    public static class Validations
    {
        #region Basic Validation Methods

        public static string ValidateStringLength(string displayName, int minLength, int maxLength, string testValue)
        {
            if (String.IsNullOrEmpty(displayName))
                displayName = "Input value";

            if (testValue == null)
                testValue = string.Empty;

            // The first failing check wins: with minLength 1 an empty value reads as "must be
            // specified", with minLength 3 and maxLength 5 the value ab gives the "at least 3"
            // message, and minLength 0 accepts an empty value.
            if (minLength == 1 && testValue.Length == 0)
                return String.Format("{0} must be specified", displayName);
            else if (testValue.Length < minLength)
                return String.Format("{0} must have at least {1} characters", displayName, minLength);
            else if (testValue.Length > maxLength)
                return String.Format("{0} must not be longer than {1} characters", displayName, maxLength);
            else
                return null;
        }

        public static string ValidateDigitCount(string displayName, int minDigits, int maxDigits, string testValue)
        {
            if (testValue == null)
                testValue = string.Empty;

            // The non-digit check comes first, so 12a reports "numbers only" even when its length
            // is also wrong; Char.IsDigit also accepts decimal digits from other scripts.
            if (testValue.ToCharArray().Where(ch => !Char.IsDigit(ch)).Count() > 0)
                return String.Format("{0} can have numbers only", displayName);
            else if (minDigits == 1 && testValue.Length == 0)
                return String.Format("{0} must be specified", displayName);
            else if (testValue.Length < minDigits)
                return String.Format("{0} must have at least {1} digit", displayName, minDigits);
            else if (testValue.Length > maxDigits)
                return String.Format("{0} must not have more that {1} digits", displayName, maxDigits);
            else
                return null;
        }

        public static string ValidateEmailId(string displayName, int minLength, int maxLength, string testValue)
        {
            if (testValue == null)
                testValue = string.Empty;

            // The length message is returned before the pattern is tried.
            string output = Atom.Validations.ValidateStringLength(displayName, minLength, maxLength, testValue);
            if (!string.IsNullOrEmpty(output))
                return output;
            else if (!IsValidEmailId(testValue))
                return "Please enter valid Email Id";
            else
                return null;
        }

        public static bool IsValidEmailId(string mailid)
        {
            Regex regex = new Regex(@"\b[A-Z0-9._%+-]+@[A-Z0-9.-]+\.[A-Z]{2,4}\b", RegexOptions.IgnoreCase);
            return regex.IsMatch(mailid);
        }

        public static string ValidateDoubleRange(string displayName, double minValue, double maxValue, double testValue)
        {

            // The bounds are inclusive, and a NaN test value fails both comparisons and returns
            // null.
            if (testValue < minValue)
                return String.Format("{0} field value must be greater than or equal to {1}", displayName, minValue);
            else if (testValue > maxValue)
                return String.Format("{0} field value must be less than or equal to {1}", displayName, maxValue);
            else
                return null;
        }

        public static string ValidateIntRange(string displayName, int minValue, int maxValue, double testValue)
        {

            // The int bounds are compared with a double test value, so 4.5 passes a range of 1 to
            // 5.
            if (testValue < minValue)
                return String.Format("{0} field value must be greater than or equal to {1}", displayName, minValue);
            else if (testValue > maxValue)
                return String.Format("{0} field value must be less than or equal to {1}", displayName, maxValue);
            else
                return null;
        }

        public static string ValidateDoubleRange( double minValue, double maxValue, double testValue)
        {

            if (testValue < minValue)
                return String.Format("Input value must be greater than or equal to {0}", minValue);
            else if (testValue > maxValue)
                return String.Format("Input value must be less than or equal to {0}", maxValue);
            else
                return null;
        }

        public static string ValidateIntRange(int minValue, int maxValue, int testValue)
        {

            // The same inclusive check, with a generic "Input value" label.
            if (testValue < minValue)
                return String.Format("Input value must be greater than or equal to {0}", minValue);
            else if (testValue > maxValue)
                return String.Format("Input value must be less than or equal to {0}", maxValue);
            else
                return null;
        }


        #endregion
    }
}
