namespace Dradetor
{
    public partial class Transition
    {
        /// <summary>
        /// Whether the transition can run on all the items: the profile and the start state must
        /// match, the user needs the permits, each item must accept it, and a transition with
        /// callbacks needs one that answers yes (asked with ApplyNow off).
        /// </summary>
        internal bool CanApply(TArgs args)
        {
            if (args?.Items == null || args.Items.Count == 0 || args.Items.Any(x => x == null))
                return false;
            if (!Permissions.CheckPermissions())
                return false;
            foreach (var item in args.Items)
            {
                if (Profile != 0 && !item.Is(Profile))
                    return false;
                if (From != null && From.ID != S.Any && item.StateID != From.ID)
                    return false;
                if (!item.CanApplyTransition(args))
                    return false;
            }
            if (!UsesCallback)
                return true;
            FindCallbacks();
            var applyNow = args.ApplyNow;
            try
            {
                args.ApplyNow = false;
                for (int n = mCallbacks.Count - 1; n >= 0; --n)
                    if (mCallbacks[n].Invoke(args))
                        return true;
                return false;
            }
            finally
            {
                args.ApplyNow = applyNow;
            }
        }
    }
}
