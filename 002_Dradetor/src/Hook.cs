/*
 * Exposes static delegate slots that other code fills in, so this library can show prompts, create
 * timers or react to a restored connection without depending on that code. When no prompt handler
 * is set, Ask returns true and AskPartReplaceOrSkip returns default(EReplace).
 */
namespace Dradetor {
    public class Hook {
        public static Func<Action, int, Act.SlidingTimer> GetSlidingTimer { get; set; }
        public static Func<Action<object>, object, int, Act.SlidingTimer> GetSlidingTimerWithArgs { get; set; }
        public static Action ConnectionRestored { get; set; }

        public static bool Ask(string caption, string prompt) {
            return AskFunc?.Invoke(caption, prompt) ?? true;
        }
        public static Func<string, string, bool> AskFunc { get; set; }

        public static EReplace AskPartReplaceOrSkip(IEnumerable<string> parts) {
            return AskPartReplaceOrSkipFunc?.Invoke(parts) ?? default;
        }
        public static Func<IEnumerable<string>, EReplace> AskPartReplaceOrSkipFunc { get; set; }
    }
}
