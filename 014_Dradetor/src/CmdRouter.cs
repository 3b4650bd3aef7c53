/*
 * Routes string-tagged commands from menu items and buttons to code. A tag resolves to a
 * registered Action, then to a CmdSink-tagged method on the focus element or its nearest logical
 * ancestor, then to a static CmdSink method found anywhere in the assembly. SetMainWindow must run
 * first: it walks the element tree and makes one RoutedCommand per tag, bound on a hidden Button
 * that every control targets. WPF's requery and execute events therefore land in CmdCanExecute and
 * CmdExecute. The same pass collects "[group]" radio groups and keyboard shortcuts taken from menu
 * gesture text.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Controls.Primitives;

namespace Dradetor
{
    public class CmdRouter
    {
        /// <summary>
        /// Built lazily by StaticHandlers, which maps each tag to a static method; a tag seen twice
        /// keeps the last method found.
        /// </summary>
        static Dictionary<string, MethodInfo> sStaticHandlers;
        /// <summary>
        /// Per-runtime-type caches of the tags that type's methods handle or test; they are filled
        /// on first lookup and never cleared.
        /// </summary>
        static Dictionary<Type, HashSet<string>> sHandlersByType = new Dictionary<Type, HashSet<string>>();
        static Dictionary<Type, HashSet<string>> sPredicatesByType = new Dictionary<Type, HashSet<string>>();

        /// <summary>
        /// Never shown; it only owns the CommandBindings, which is why every control's
        /// CommandTarget points here.
        /// </summary>
        Button mDummy = new Button();
        Dictionary<string, Tuple<object, MethodInfo>> mAnonymous = new Dictionary<string, Tuple<object, MethodInfo>>();
        Dictionary<string, RoutedCommand> mCmds = new Dictionary<string, RoutedCommand>();
        /// <summary>
        /// Keyed by the exact key plus modifier set taken from a menu item's InputGestureText.
        /// </summary>
        Dictionary<Tuple<Key, ModifierKeys>, RoutedCommand> mShortcuts = new Dictionary<Tuple<Key, ModifierKeys>, RoutedCommand>();
        Dictionary<string, MenuItem> mMenuItems = new Dictionary<string, MenuItem>();
        Dictionary<string, ButtonBase> mToolbarItems = new Dictionary<string, ButtonBase>();
        /// <summary>
        /// Maps a group name to its tags; at most one tag per group is shown checked at a time.
        /// </summary>
        Dictionary<string, HashSet<string>> mRadioGroups = new Dictionary<string,HashSet<string>>();

        /// <summary>
        /// mFocus is where the ancestor search for instance sinks starts; mDefaultFocus is its
        /// fallback when focus is cleared.
        /// </summary>
        FrameworkElement mFocus, mDefaultFocus;

        public void CmdAction(string tag, Action action)
        {
            // Action-registered tags win over every attribute sink, but only as handlers;
            // CanExecute treats them as enabled unless a predicate sink exists, since no predicate is registered here.
            mAnonymous[tag] = new Tuple<object, MethodInfo>(action.Target, action.Method);
        }
        /// <summary>
        /// A predicate decides when one exists; a handler with no predicate counts as enabled; a
        /// tag with neither, or a null command, counts as disabled. Example: a tag with only void
        /// Save() is enabled, and adding bool Save(string) makes that method's result decide.
        /// </summary>
        bool CanExecute(RoutedCommand rc)
        {
            bool can = false;
            if (rc != null)
            {
                if (HasHandlerOrPredicate(rc.Name, FuncType.Predicate))
                    can = InvokeHandlerOrPredicate(rc.Name, FuncType.Predicate);
                else if (HasHandlerOrPredicate(rc.Name, FuncType.Handler))
                    can = true;
            }
            return can;
        }
        void CmdExecute(object src, ExecutedRoutedEventArgs args)
        {
            // Commands that are not RoutedCommand have no Name tag to route on, so they are
            // ignored.
            var rc = args.Command as RoutedCommand;
            if (rc == null) return;
            IssueCmd(rc.Name);
        }
        void CmdCanExecute(object src, CanExecuteRoutedEventArgs args)
        {
            args.CanExecute = CanExecute(args.Command as RoutedCommand);
        }
        /// <summary>
        /// Sorts a method by signature: void() and void(string) are handlers; bool() and
        /// bool(string) are predicates; bool(bool) and bool(string, bool) serve both roles. Any
        /// other shape, void(bool) included, is Unknown and is never matched.
        /// </summary>
        static FuncType GetFuncType(MethodInfo mi)
        {
            var parms = mi.GetParameters();
            if (mi.ReturnType == typeof(void))
            {
                if (parms.Length == 0)
                    return FuncType.Handler;  // void(=)
                else if (parms.Length == 1 && parms[0].ParameterType == typeof(string))
                    return FuncType.Handler;  // void(string)
            }
            else if (mi.ReturnType == typeof(bool))
            {
                if (parms.Length == 0)
                    return FuncType.Predicate;  // bool(=)
                if (parms.Length == 1)
                { 
                    if (parms[0].ParameterType == typeof(string))
                        return FuncType.Predicate;  // bool(string)
                    else if (parms[0].ParameterType == typeof(bool))
                        return FuncType.Both;  // bool(bool)
                    else
                        return FuncType.Unknown;  // bool(other)
                }
                if (parms.Length == 2)
                {
                    if (parms[0].ParameterType != typeof(string))
                        return FuncType.Unknown;  // bool(not-string, ...)
                    if (parms[1].ParameterType != typeof(bool))
                        return FuncType.Unknown;  // bool(..., not-bool)
                    return FuncType.Both;  // bool(string, bool)
                }
            }
            return FuncType.Unknown;
        }
        /// <summary>
        /// Searches in this order: Actions (handlers only), then each object from the focus
        /// outward, taking the first matching method, then the static map. Static methods must
        /// match ftype exactly, so a static method of the Both kind is never found here.
        /// </summary>
        bool FindTarget(string tag, out Tuple<object, MethodInfo> mptr, FuncType ftype)
        {
            mptr = null;
            if (ftype == FuncType.Handler && mAnonymous.TryGetValue(tag, out mptr))
                return true;
            for (DependencyObject obj = mFocus; obj != null; obj = LogicalTreeHelper.GetParent(obj))
                foreach (var mi in obj.GetType().GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.FlattenHierarchy))
                {
                    var ft = GetFuncType(mi);
                    if (ft == ftype || ft == FuncType.Both)
                        foreach (var att in mi.GetCustomAttributes(typeof(CmdSinkAttribute), false).OfType<CmdSinkAttribute>())
                            if (att.CmdTag.Contains(tag))
                            {
                                // The object that declares the method becomes the invocation
                                // target, so the nearest ancestor with a matching sink wins.
                                mptr = new Tuple<object, MethodInfo>(obj, mi);
                                return true;
                            }
                }
            if (StaticHandlers.TryGetValue(tag, out MethodInfo mp))
                if (ftype == GetFuncType(mp))
                {
                    mptr = new Tuple<object, MethodInfo>(null, mp);
                    return true;
                }
            return false;
        }
        /// <summary>
        /// Answers the same question as FindTarget without building a target, but checks the static
        /// map before the focus chain and reads per-type tag sets from the cache.
        /// </summary>
        bool HasHandlerOrPredicate(string tag, FuncType ftype)
        {
            if (ftype == FuncType.Handler && mAnonymous.ContainsKey(tag))
                return true;
            var dic = ftype == FuncType.Handler ? sHandlersByType : sPredicatesByType;
            if (StaticHandlers.TryGetValue(tag, out MethodInfo mp))
                if (ftype == GetFuncType(mp))
                    return true;
            for (DependencyObject obj = mFocus; obj != null; obj = LogicalTreeHelper.GetParent(obj))
            {
                var type = obj.GetType();
                if (!dic.TryGetValue(type, out HashSet<string> tags))
                {
                    // The set is registered before it is filled, so each type is scanned only once
                    // for each role.
                    dic.Add(type, tags = new HashSet<string>());
                    foreach (var mi in obj.GetType().GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static))
                    {
                        var ft = GetFuncType(mi);
                        if (ft == ftype || ft == FuncType.Both)
                            foreach (CmdSinkAttribute att in mi.GetCustomAttributes(typeof(CmdSinkAttribute), false).OfType<CmdSinkAttribute>())
                                foreach (var s in att.CmdTag)
                                    tags.Add(s);
                    }
                }
                if (tags.Contains(tag))
                    return true;
            }
            return false;
        }
        void HandleKeyDown(object sender, KeyEventArgs e)
        {
            // Keyboard.Modifiers reads the live modifier state; Ctrl+Shift+S will not match an
            // entry stored for Ctrl+S.
            if (mShortcuts.TryGetValue(new Tuple<Key, ModifierKeys>(e.Key, Keyboard.Modifiers), out RoutedCommand rc))
            {
                if (CanExecute(rc))
                    IssueCmd(rc.Name);
                // A mapped shortcut is marked handled even when its command is disabled, so the
                // key press is consumed either way.
                e.Handled = true;
            }
        }
        /// <summary>
        /// Chooses arguments by parameter count: the tag is passed for a string parameter, and the
        /// bool parameter is true when running as a handler and false when testing as a predicate.
        /// Example: bool Fmt(string, bool) asked as a predicate for "Bold" receives ("Bold",
        /// false). It returns false when nothing is found.
        /// </summary>
        bool InvokeHandlerOrPredicate(string tag, FuncType ftype)
        {
            if (FindTarget(tag, out Tuple<object, MethodInfo> mptr, ftype))
            {
                var mi = mptr.Item2;
                var parms = mi.GetParameters();
                // Starts as false, so a predicate with an unexpected parameter count reads as
                // disabled.
                object ret = false;
                switch (parms.Length)
                {
                    case 0: // (void | bool)(=)
                        ret = mi.Invoke(mptr.Item1, null);
                        break;
                    case 1:
                        if (parms[0].ParameterType == typeof(string))  // (void | bool)(string)
                            ret = mi.Invoke(mptr.Item1, new object[] { tag });
                        else  // (void | bool)(bool)
                            ret = mi.Invoke(mptr.Item1, new object[] { ftype == FuncType.Handler });
                        break;
                    case 2: // (void | bool)(string, bool)
                        ret = mi.Invoke(mptr.Item1, new object[] { tag, ftype == FuncType.Handler });
                        break;
                }
                // Handlers short-circuit to true, so the null that Invoke returns for a void
                // method is never cast to bool.
                return ftype == FuncType.Handler || (bool)ret;
            }
            return false;
        }
        /// <summary>
        /// Does not consult CanExecute itself; HandleKeyDown and WPF's command routing check it
        /// before calling here.
        /// </summary>
        public void IssueCmd(string tag)
        {
            InvokeHandlerOrPredicate(tag, FuncType.Handler);
            // A command that belongs to a radio group checks itself after its handler runs, which
            // clears its group siblings.
            if (mRadioGroups.Values.Any(a => a.Contains(tag)))
                SetCheck(tag, true);
        }
        /// <summary>
        /// Only toggle buttons take the check state; plain buttons in mToolbarItems are skipped.
        /// Passing false clears this tag and also clears every other tag in its groups.
        /// </summary>
        public void SetCheck(string tag, bool iCheck = true)
        {
            if (mMenuItems.TryGetValue(tag, out MenuItem mi))
                mi.IsChecked = iCheck;
            if (mToolbarItems.TryGetValue(tag, out ButtonBase b))
                if (b is ToggleButton btog)
                    btog.IsChecked = iCheck;
            foreach (var group in mRadioGroups.Values)
                if (group.Contains(tag))
                {
                    foreach (var s in group)
                        if (s != tag)
                        {
                            if (mMenuItems.TryGetValue(s, out mi))
                                mi.IsChecked = false;
                            if (mToolbarItems.TryGetValue(s, out b))
                                if (b is ToggleButton btog)
                                    btog.IsChecked = false;
                        }
                }
        }
        void SetFocus(FrameworkElement elem)
        {
            // Passing null returns the search origin to the default element set by SetMainWindow.
            mFocus = elem ?? mDefaultFocus;
        }
        /// <summary>
        /// Recurses through the logical tree. The first element ever passed becomes the default
        /// focus, and KeyDown is hooked on every FrameworkElement visited. Controls that share a
        /// tag share one RoutedCommand, and the maps keep the last control registered.
        /// </summary>
        public void SetMainWindow(FrameworkElement elem)
        {
            if (mDefaultFocus == null)
                mDefaultFocus = elem;
            if (mFocus == null)
                SetFocus(elem);
            elem.KeyDown += HandleKeyDown;
            var cs = elem as ICommandSource;
            var tag = elem.Tag as string;
            if (!tag.IsBlank())
            {
                // Example: the tag "Bold[fmt]" puts "Bold" into group "fmt" and routes as "Bold";
                // "A[g]B" routes as "AB".
                var p0 = tag.IndexOf('[');
                var p1 = tag.IndexOf(']');
                if (p0 != -1 && p1 > p0)
                {
                    var group = tag.Substring(p0 + 1, p1 - p0 - 1);
                    tag = tag.Substring(0, p0) + tag.Substring(p1 + 1);
                    if (!mRadioGroups.TryGetValue(group, out HashSet<string> list))
                        mRadioGroups.Add(group, list = new HashSet<string>());
                    list.Add(tag);
                }
                if (!mCmds.TryGetValue(tag, out RoutedCommand rc))
                {
                    // The command's Name is the tag, which CmdExecute and CanExecute use later to
                    // find sinks.
                    rc = new RoutedCommand(tag, typeof(CmdRouter));
                    mDummy.CommandBindings.Add(new CommandBinding(rc, CmdExecute, CmdCanExecute));
                    mCmds.Add(tag, rc);
                }
                if (cs is MenuItem mi)
                {
                    mi.Command = rc;
                    mi.CommandTarget = mDummy;
                    mMenuItems[tag] = mi;
                    // A shortcut is registered only when the gesture text converts to a
                    // KeyGesture; any other text stays as display only.
                    if (!string.IsNullOrEmpty(mi.InputGestureText))
                        if (Converter.TryConvert<KeyGesture>(mi.InputGestureText, out KeyGesture kg))
                            mShortcuts[new Tuple<Key, ModifierKeys>(kg.Key, kg.Modifiers)] = rc;
                }
                if (cs is ButtonBase bs)
                {
                    bs.Command = rc;
                    bs.CommandTarget = mDummy;
                    mToolbarItems[tag] = bs;
                }
            }
            foreach (FrameworkElement fe in LogicalTreeHelper.GetChildren(elem).OfType<FrameworkElement>())
                SetMainWindow(fe);
        }
        /// <summary>
        /// Makes WPF raise CanExecute again for every command, so enabled state follows changes in
        /// focus or data.
        /// </summary>
        public static void Revalidate()
        {
            CommandManager.InvalidateRequerySuggested();
        }
        static Dictionary<string, MethodInfo> StaticHandlers
        {
            get
            {
                // Runs once; if type loading throws, the dictionary stays as filled so far,
                // possibly empty, and is not built again.
                if (sStaticHandlers == null)
                    try
                    {
                        Type t = typeof(CmdSinkAttribute);
                        sStaticHandlers = new Dictionary<string, MethodInfo>();
                        // Only this assembly is scanned, and types that carry CmdSinkAttribute
                        // themselves, inherited included, are skipped.
                        foreach (var type in typeof(CmdRouter).Assembly.GetTypes())
                            if (!type.HasAttribute<CmdSinkAttribute>(inherit: true))
                                foreach (var mi in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
                                    foreach (CmdSinkAttribute att in mi.GetCustomAttributes(t, false).OfType<CmdSinkAttribute>())
                                        foreach (var s in att.CmdTag)
                                            sStaticHandlers[s] = mi;
                    }
                    catch (ReflectionTypeLoadException)
                    {
                    }
                return sStaticHandlers;
            }
        }
    }
}
