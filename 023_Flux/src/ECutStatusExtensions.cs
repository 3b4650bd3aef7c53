using System.Text;

namespace Flux {
    /// Helpers for presenting a combination of cut status flags to the user.
    public static class ECutStatusExtensions {
        public static string ToS(this ECutStatus state) {
            var sb = new StringBuilder();
            // Produces one bulleted, newline-terminated line per set flag; an empty state gives an
            // empty string.
            foreach(ECutStatus status in Enum.GetValues(typeof(ECutStatus)).Cast<ECutStatus>()) {
                // Skips zero-valued members, since HasFlag of a zero flag is true for every state
                // and would list it every time.
                if((ulong)status != 0ul && state.HasFlag(status))
                    sb.Append("    • ").Append($"{status.XL()}\n");
            }
            return sb.ToString();
        }
    } // ECutStatusExtensions
} // ns
