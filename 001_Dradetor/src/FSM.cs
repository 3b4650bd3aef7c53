/*
 * Builds the list of workflow transitions from the members of enum T and applies a chosen
 * transition to a set of work items. Each transition takes its from-state, to-state, profile,
 * error code and flags from the member's Transition attribute, and its permissions from Vault. The
 * Apply and CanApply extensions use the FSM held by PX.Workflow. Apply goes through CanApply
 * before ApplyTransition, which may prompt, then runs the transition's callback, then moves each
 * item to its target state under a progress meter. ShowPrompt builds the confirmation text from
 * translated strings.
 */
using System.Diagnostics;
using System.Reflection;

namespace Dradetor;

public class FSM 
{     
   public FSM()
   {}

   public IList<Transition> Transitions
   {
      get
      {
         lock (_sync)
         {
            if (mTransitions != null)
            {
               return mTransitions;
            }
            mTransitions = new List<Transition>();
            // Builds the list once from the members of T and caches it; later calls return the
            // same list. The lock is static, so every FSM instance shares it.
            // Distinct: a name that stands for another member's value gives no second transition.
            foreach (T tid in Enum.GetValues(typeof(T)).Cast<T>().Distinct())
            {
               // The field is found by the name of the enum value, and its Skip and Transition
               // attributes are read from that field.
               MemberInfo member = typeof(T).GetMember(tid.ToString()).FirstOrDefault();
               if (member.GetCustomAttribute<SkipAttribute>() != null)
               {
                  continue;
               }
               // Without a Transition attribute the transition goes from Any to Any, has profile 0
               // (fits every item), error Any and no flags.
               State from    = State.Any;
               State to      = State.Any;
               P     profile = 0;
               E     error   = EE.Any;
               TFlag flags   = TFlag.None;
               TransitionAttribute attr = member.GetCustomAttribute<TransitionAttribute>();
               if (attr != null)
               {
                  from    = State.Get(attr.From);
                  to      = State.Get(attr.To);
                  profile = attr.Profile;
                  error   = attr.Error;
                  flags   = attr.Flags;
               }
               mTransitions.Add(new Transition(tid) {
                                   From        = from,
                                   To          = to,
                                   Profile     = profile,
                                   Error       = error,
                                   Flags       = flags,
                                   Permissions = Vault.GetPermissions(tid)
                                });
            }
            return mTransitions;
         }
      }
   }
   private List<Transition> mTransitions;
   private static object    _sync = new object();
   
   /// <summary>
   /// Returns the first transition with that ID, or null when none matches.
   /// </summary>
   public Transition GetTransition(T tid) => Transitions.FirstOrDefault((x) => x.ID == tid);

   /// <summary>The transitions whose profile fits the item (profile 0 fits every item).</summary>
   public IEnumerable<Transition> GetTransitions(IWorkItem item) => Transitions.Where(x => x.Profile == 0 || item.Is(x.Profile));
   
#region Apply

   /// <summary>
   /// Returns false when Items is null, when the prompt is declined or when the callback returns
   /// false; otherwise it returns true once the callback has succeeded.
   /// </summary>
   public static bool ApplyTransition( TArgs args )
   {
    if (args.Items == null) 
      return false;

    bool          result = false;

    args.ApplyNow = true;
    FSM workflow = PX.Workflow;
    Transition t          = args.Transition;

    if (!args.SuppressPrompt && !args.Silent && t.Flags.HasFlag(TFlag.Prompt))
    {
       if (!args.ShowPrompt())
          return false;
    }

    // Pairs each item with the state it leaves: the transition's From, or the item's own state
    // when From is Any. The Select is deferred, so that state is read in the loop after the
    // callback has run.
    var items = args.Items.Select(x => (item: x, stateID: t.FromID==S.Any? x.StateID : t.FromID));
    if (!(result = t.InvokeCallback(args)))
    {
       return false;
    }

    using IProgressMeter meter = args.Silent ? null : args.ProgressMeter();
    foreach ((IWorkItem item, S stateID) in items)
    {
       if (meter.IsCancelled())
          break;
      meter.ReportOne();

      IWorkItem item1 = item;

      // The item keeps its own error code unless the transition names one.
      E         errCode = item1.ErrorCode;
      if (t.Error != EE.Any)
      {
          errCode = t.Error;
      }
         
      S         nextState = t.ToID;      
      // Abort uses the first other transition that either goes from Any into the item's current
      // state or starts from that state, and moves to its target. With no match the item goes to
      // Aborted, and the error is always PX_AbortStep.
      if (t.ID == T.Abort)
      {
         Transition abort = workflow.Transitions.FirstOrDefault((t) => t.ID != T.Abort && (t.To == item1.StateID && t.From == S.Any || (t.From != S.Any && t.From == item1.StateID)));
         if (abort == null)
            abort = workflow.Transitions.FirstOrDefault((t) => t.ID != T.Abort && (t.From != S.Any && t.From == item1.StateID));
         if (abort != null)
            nextState = abort.ToID;
         else
            nextState = S.Aborted;
         errCode = EE.PX_AbortStep;  
      } 
      
      // A target of Any together with an error code keeps the item in its current state; any other
      // target outside 0 to S.Last-1 skips the item.
      if (nextState == S.Any && errCode != EE.Any)
         nextState = item1.StateID;
      else if (nextState < 0 || nextState >= S.Last)
         continue;

      // The state changes only when the target differs from the leaving state. IgnoreErrors is set
      // or cleared from the SetIgnoreError flag before SetState.
      if (result && nextState != stateID)
      {
         item1.SetFlag(EFlag.IgnoreErrors, t.Flags.HasFlag(TFlag.SetIgnoreError));
         result |= item1.SetState(nextState, errCode, stateID);
      }
    }
    meter.ReportOne();
    
    return result;
   }
#endregion

#region Callbacks
   /// <summary>
   /// An unknown ID or a transition that doesn't use callbacks is ignored without an error.
   /// </summary>
   public void AddCallback( T tid, TCallback cb )
   {
      var transition = Transitions.FirstOrDefault((x) => x.ID == tid);
      if (transition == null || !transition.UsesCallback)
         return;
      transition.AddCallback( cb );
   }
   
   public void RemoveCallback( T tid, TCallback cb )
   {
      var transition = Transitions.FirstOrDefault((x) => x.ID == tid);
      if (transition == null || !transition.UsesCallback)
         return;
      transition.RemoveCallback( cb );
   }
#endregion Callbacks

}  // class FSM

public static class FSMExtensions
{
#region Generic

   /// <summary>
   /// Wraps the single item in a TArgs for the transition from PX.Workflow; a null item gives
   /// false.
   /// </summary>
   public static bool Apply( this T tid, IWorkItem item, IVModel vm = null, bool silent = false )
   {
      if (item == null)
         return false;

      return new TArgs(PX.Workflow.GetTransition(tid), item, vm) { Silent = silent }.Apply();
   }
   
   public static bool Apply( this TArgs args )
   {
      if (!args.CanApply())
         return false;

      return FSM.ApplyTransition(args);
   }

   public static bool CanApply( this T tid, IWorkItem item, IVModel vm = null )
   {
      if (item == null)
         return false;
         
      return new TArgs(PX.Workflow.GetTransition( tid ), item, vm).CanApply();
   }

   public static bool CanApply( this TArgs args )
   {
      // An unknown ID leaves Transition null, which gives false.
      return args.Transition?.CanApply(args) ?? false;
   }
   
   public static TArgs Set<T>( this TArgs args,  T data ) => args.Set( typeof(T), data );
   public static bool  TryGet<T>( this TArgs args, out T val ) => args.TryGet(typeof(T), out val);
   /// <summary>
   /// Ignores the TryGet result and returns whatever value TryGet left in val.
   /// </summary>
   public static T     Get<T>(this TArgs args) { args.TryGet<T>(out var val); return val; }
#endregion


   /// <summary>
   /// Matches on the exact ProfileID first, then on the type that AuType registers for the profile.
   /// An unregistered profile doesn't match.
   /// </summary>
   public static bool Is( this IWorkItem item, P pid )
   {
      if (item.ProfileID == pid)
         return true;
      var uType = AuType.TryGet(pid);
      if (uType == null) 
         return false;
      return uType.Type.IsAssignableFrom(item.GetType());
   }

   public static bool ShowPrompt( this TArgs args, TPrompt tp = TPrompt.Default )
   {
      // Items must hold at least one item, since Count and First are read without a check.
      int     n     = args.Items.Count;
      IWorkItem  item  = args.Items.First();
      string  title = args.VM?.Title; 
      if (title.IsBlank())
         title = item.ToString();
      Transition t     = args.Transition;
      // The action name comes from args.FName, or from the transition when that is blank, with
      // trailing dots trimmed. For example "Release..." becomes "Release", and s1 is "release".
      string  s     = args.FName.IsBlank() ? t.FName : args.FName;
      s = s.TrimEnd('.');
      string  s1    = s.ToLower();
      // The default prompt is the translation of "T.<id>.Prompt". When it is blank, a generic
      // confirmation is used: with the count for several items, or with the lowercased profile
      // name and the title for one. A custom prompt is formatted with the title, or with the item
      // count when n > 1.
      string  s2    = tp == 0? XLator.EnglishName("T." + args.TId.ToString() + ".Prompt") : tp.XL();
      if (s2.IsBlank())
         s2 = n > 1? Str.ConfirmAction.XL(s1, n) : Str.ConfirmOneAction.XL(s1, item.ProfileID.XL().ToLowerInvariant(), title);
      else
      {
         // custom    
         if (n > 1)
            title = Str.Items.XL(n);
         s2 = s2.Fmt(title);
      }
      Debug.Assert(!s2.IsBlank());

      return Hook.Ask(s, s2);

   }
   
}
