/*
 * Routes WPF menu, toolbar and keyboard commands to methods marked with CmdSinkAttribute, which it
 * finds by reflection. SetMainWindow walks the logical tree and turns each element's string Tag
 * into a shared RoutedCommand bound on a hidden button. Along the way it records menu items,
 * toggle buttons, key shortcuts and bracketed radio groups. When WPF queries or fires a command,
 * CmdCanExecute and CmdExecute pass the command's name to a lookup that searches the focused
 * element and its logical ancestors before falling back to static methods. Per-type tag sets are
 * cached in static dictionaries shared by every router.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Flux {
	public class CmdRouter {
		private const FuncType cHandler = FuncType.Handler;
		private const FuncType cPredicate = FuncType.Predicate;
		/// <summary>
		/// Caches, per runtime type, the tags its handler methods accept; a type's entry is filled
		/// on its first lookup and is never cleared.
		/// </summary>
		private static Dictionary<Type, HashSet<string>> sHandlersByType = new Dictionary<Type, HashSet<string>>();
		private static Dictionary<Type, HashSet<string>> sPredicatesByType = new Dictionary<Type, HashSet<string>>();

		/// <summary>
		/// Hidden button that owns every CommandBinding; menu items and buttons use it as
		/// CommandTarget, so WPF raises execute and can-execute queries on it and reaches
		/// CmdExecute and CmdCanExecute.
		/// </summary>
		private Button mDummy = new Button();
		/// <summary>
		/// Starting point of the logical-tree search for instance handlers; SetFocus falls back to
		/// mDefaultFocus when given null.
		/// </summary>
		private FrameworkElement mFocus;
		private FrameworkElement mDefaultFocus;
		/// <summary>
		/// Tag-to-target entries checked before any tree search; HasHandlerOrPredicate counts them
		/// only as handlers.
		/// </summary>
		private Dictionary<string, Tuple<object, MethodInfo>> mAnonymous = new Dictionary<string, Tuple<object, MethodInfo>>();
		private Dictionary<string, RoutedCommand> mCmds = new Dictionary<string, RoutedCommand>();
		/// <summary>
		/// Maps key plus modifiers, taken from a menu item's gesture text, to its command for
		/// HandleKeyDown.
		/// </summary>
		private Dictionary<Tuple<Key, ModifierKeys>, RoutedCommand> mShortcuts = new Dictionary<Tuple<Key, ModifierKeys>, RoutedCommand>();
		private Dictionary<string, MenuItem> mMenuItems = new Dictionary<string, MenuItem>();
		private Dictionary<string, ButtonBase> mToolbarItems = new Dictionary<string, ButtonBase>();
		/// <summary>
		/// Maps a group name to its tags; tags in a group behave like radio buttons, see SetCheck.
		/// </summary>
		private Dictionary<string, HashSet<string>> mRadioGroups = new Dictionary<string, HashSet<string>>();

		/// <summary>
		/// A predicate, when one exists, decides; otherwise the mere presence of a handler enables
		/// the command, and with neither, or with a null command, it is disabled.
		/// </summary>
		private bool CanExecute(RoutedCommand rc) {
			var lResult = false;
			if(rc != null) {
				if(HasHandlerOrPredicate(rc.Name, cPredicate))
					lResult = InvokeHandlerOrPredicate(rc.Name, cPredicate);
				else if(HasHandlerOrPredicate(rc.Name, cHandler))
					lResult = true;
			}
			return lResult;
		}
		private void CmdExecute(object src, ExecutedRoutedEventArgs args) {
			var rcmd = args.Command as RoutedCommand;
			if(rcmd != null)
				IssueCmd(rcmd.Name);
		}
		private void CmdCanExecute(object src, CanExecuteRoutedEventArgs args) {
			args.CanExecute = CanExecute(args.Command as RoutedCommand);
		}

		/// <summary>
		/// Classifies a sink method by signature: void with no arguments or one string is a
		/// Handler; bool with none or one string is a Predicate; bool with one bool, or a string
		/// then a bool, is Both, the bool telling which role is being called; anything else is
		/// Unknown.
		/// </summary>
		static FuncType GetFuncType(MethodInfo mi) {
			var args = mi.GetParameters();
			if(mi.ReturnType == typeof(void)) {
				if(args.Length == 0)
					return cHandler;
				else if(args.Length == 1 && args[0].ParameterType == typeof(string))
					return cHandler;
			} else if(mi.ReturnType == typeof(bool)) {
				if(args.Length == 0)
					return cPredicate;
				else if(args.Length == 1) {
					if(args[0].ParameterType == typeof(string))
						return cPredicate;
					else if(args[0].ParameterType == typeof(bool))
						return FuncType.Both;
					else
						return FuncType.Unknown;
				} else if(args.Length == 2) {
					if(args[0].ParameterType != typeof(string))
						return FuncType.Unknown;
					if(args[1].ParameterType != typeof(bool))
						return FuncType.Unknown;
					return FuncType.Both;
				}
			}
			return FuncType.Unknown;
		}
		static Dictionary<string, MethodInfo> StaticHandlers {
			get {
				// Built once on first access by scanning static methods of the types in this
				// assembly; when two methods claim the same tag, the last one scanned wins.
				if(sStaticHandlers == null) {
					var ta = typeof(CmdSinkAttribute);
					sStaticHandlers = new Dictionary<string, MethodInfo>();
					foreach(var tx in typeof(CmdRouter).Assembly.GetTypes()) {
						if(tx.HasAttribute<CmdSinkAttribute>())
							continue;
						foreach(var mx in tx.GetMethods(BindingFlags.Static|BindingFlags.Public|BindingFlags.NonPublic)) {
							foreach(CmdSinkAttribute attr in mx.GetCustomAttributes(ta, false)) {
								foreach(var sx in attr.CmdTag)
									sStaticHandlers[sx] = mx;
							}
						}
					}
				}
				return sStaticHandlers;
			}
		}
		static Dictionary<string, MethodInfo> sStaticHandlers;
		/// <summary>
		/// Lookup order is anonymous entries first, then the focused element and each logical
		/// parent, where the first matching method wins and is bound to that element, then a static
		/// method with a null target. Static methods must match ftype exactly, so Both qualifies
		/// only in the tree search.
		/// </summary>
		private bool FindTarget(string tag, out Tuple<object, MethodInfo> mptr, FuncType ftype) {
			if(mAnonymous.TryGetValue(tag, out mptr))
				return true;
			for(DependencyObject d = mFocus; d != null; d = LogicalTreeHelper.GetParent(d)) {
				foreach(var method in d.GetType().GetMethods(BindingFlags.Instance|BindingFlags.Static|BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.FlattenHierarchy)) {
					var ft = GetFuncType(method);
					if(ft == ftype || ft == FuncType.Both) {
						foreach(var attr in method.GetCustomAttributes(typeof(CmdSinkAttribute), false).OfType<CmdSinkAttribute>()) {
							if(attr.CmdTag.Contains(tag)) {
								mptr = new Tuple<object, MethodInfo>(d, method);
								return true;
							}
						}
					}
				}
			}
			MethodInfo mi;
			if(StaticHandlers.TryGetValue(tag, out mi) && ftype == GetFuncType(mi)) {
				mptr = new Tuple<object, MethodInfo>(null, mi);
				return true;
			}
			return false;
		}
		private bool HasHandlerOrPredicate(string tag, FuncType ftype) {
			if(ftype == FuncType.Handler && mAnonymous.ContainsKey(tag))
				return true;
			// Picks the cache for the requested role; a type's set is built on its first visit and
			// reused for every later element of that type.
			var dict = ftype == FuncType.Handler ? sHandlersByType : sPredicatesByType;

			MethodInfo mi;
			if(StaticHandlers.TryGetValue(tag, out mi) && ftype == GetFuncType(mi))
				return true;
			for(DependencyObject d = mFocus; d != null; d = LogicalTreeHelper.GetParent(d)) {
				var type = d.GetType();
				HashSet<string> hs;
				if(!dict.TryGetValue(type, out hs)) {
					dict.Add(type, hs = new HashSet<string>());
					foreach(var method in d.GetType().GetMethods(BindingFlags.Instance|BindingFlags.Static|BindingFlags.Public|BindingFlags.NonPublic)) {
						var ft = GetFuncType(method);
						if(ft == ftype || ft == FuncType.Both) {
							foreach(var attr in method.GetCustomAttributes(typeof(CmdSinkAttribute), false).OfType<CmdSinkAttribute>()) {
								foreach(var ct in attr.CmdTag) {
									hs.Add(ct);
								}
							}
						}
					}
				}
				if(hs.Contains(tag))
					return true;
			}
			return false;
		}
		/// <summary>
		/// Marks a registered shortcut handled even when its command is currently disabled.
		/// </summary>
		private void HandleKeyDown(object sender, KeyEventArgs e) {
			RoutedCommand rc;
			var tup = new Tuple<Key, ModifierKeys>(e.Key, Keyboard.Modifiers);
			if(mShortcuts.TryGetValue(tup, out rc)) {
				if( CanExecute(rc) )
					IssueCmd(rc.Name);
				e.Handled = true;
			}
		}
		/// <summary>
		/// Arguments follow the signature classes of GetFuncType; for example, bool Check(string t,
		/// bool isHandler) asked as a predicate for "Save" is invoked with ("Save", false).
		/// Handlers report true once found, predicates return the method's bool, and false comes
		/// back when no target is found.
		/// </summary>
		private bool InvokeHandlerOrPredicate(string tag, FuncType ftype) {
			Tuple<object, MethodInfo> mptr;
			if(FindTarget(tag, out mptr, ftype)) {
				// Execute command handler
				var method = mptr.Item2;
				var parm = method.GetParameters();
				var result = (object)false;
				switch(parm.Length) { 
				case 0:
					result = method.Invoke(mptr.Item1, null);
					break;
				case 1:
					if(parm[0].ParameterType == typeof(string))
						result = method.Invoke(mptr.Item1, new object[] { tag });
					else // one param: true indicates handler, everything else is nuts:
						result = method.Invoke(mptr.Item1, new object[] { ftype == FuncType.Handler });
					break;
				case 2:
					result = method.Invoke(mptr.Item1, new object[] { tag, ftype == FuncType.Handler });
					break;
				}
				return ftype != FuncType.Predicate || (bool)result;
			}
			return false;
		}
		/// <summary>
		/// Runs the handler, then, if the tag belongs to any radio group, checks it and clears its
		/// group mates.
		/// </summary>
		public void IssueCmd(string tag) {
			InvokeHandlerOrPredicate(tag, FuncType.Handler);
			if(mRadioGroups.Values.Any(a => a.Contains(tag)))
				SetCheck(tag, true);
		}
		/// <summary>
		/// Sets the tag's menu item and toggle button, leaving plain buttons alone; other members
		/// of every group containing the tag are unchecked even when iCheck is false.
		/// </summary>
		public void SetCheck(string tag, bool iCheck = true) {
			MenuItem mi;
			if(mMenuItems.TryGetValue(tag, out mi))
				mi.IsChecked = iCheck;
			ButtonBase bb;
			if(mToolbarItems.TryGetValue(tag, out bb)) {
				var tb = bb as System.Windows.Controls.Primitives.ToggleButton;
				if(tb != null)
					tb.IsChecked = iCheck;
			}
			foreach(var grp in mRadioGroups.Values) {
				if(grp.Contains(tag))
					foreach(var mix in grp) {
						if(mix == tag)
							continue;
						if(mMenuItems.TryGetValue(mix, out mi))
							mi.IsChecked = false;
						if(mToolbarItems.TryGetValue(mix, out bb)) {
							var tb = bb as System.Windows.Controls.Primitives.ToggleButton;
							if(tb != null)
								tb.IsChecked = false;
						}
					}
			}
		}
		private void SetFocus(FrameworkElement elem) {
			mFocus = elem ?? mDefaultFocus;
		}
		/// <summary>
		/// Call with the root element: the first call fixes the default and current focus, and the
		/// recursion over logical children registers every tagged descendant.
		/// </summary>
		public void SetMainWindow(FrameworkElement elem) {
			if(mDefaultFocus == null)
				mDefaultFocus = elem;
			if(mFocus == null)
				SetFocus(elem);

			// Every visited element gets the KeyDown handler; the first one reached that finds a
			// shortcut marks the event handled.
			elem.KeyDown += HandleKeyDown;
			var cmdSource = elem as ICommandSource;
			var tag = elem.Tag as string;
			// A tag like "Left[align]" joins group "align" under tag "Left", and "A[g]B" becomes
			// tag "AB"; each distinct tag gets exactly one RoutedCommand, bound once on mDummy.
			if(!string.IsNullOrEmpty(tag)) {
				string groupName;
				var ibrack = tag.IndexOf('[');
				var kbrack = tag.IndexOf(']');
				if(ibrack != -1 && kbrack > ibrack) {
					groupName = tag.Substring(ibrack+1, kbrack-ibrack-1);
					tag = tag.Substring(0, ibrack)+tag.Substring(kbrack+1);
					HashSet<string> grp;
					if(!mRadioGroups.TryGetValue(groupName, out grp))
						mRadioGroups.Add(groupName, grp = new HashSet<string>());
					grp.Add(tag);
				}
				RoutedCommand cmd;
				if(!mCmds.TryGetValue(tag, out cmd)) {
					cmd = new RoutedCommand(tag, typeof(CmdRouter));
					mDummy.CommandBindings.Add(new CommandBinding(cmd, CmdExecute, CmdCanExecute));
					mCmds.Add(tag, cmd);
				}

				var mi = cmdSource as MenuItem;
				if(mi != null) {
					mi.Command = cmd;
					mi.CommandTarget = mDummy;
					mMenuItems[tag] = mi;
					KeyGesture kg;
					// A shortcut is registered only when the gesture text converts to a
					// KeyGesture, and a later item with the same gesture replaces the earlier one.
					if(!string.IsNullOrEmpty(mi.InputGestureText) && Converter.TryConvert(mi.InputGestureText, out kg)) {
						mShortcuts[new Tuple<Key, ModifierKeys>(kg.Key, kg.Modifiers)] = cmd;
					}
				}
				// MenuItem does not derive from ButtonBase, so this branch and the menu branch
				// never both apply.
				var tb = cmdSource as ButtonBase;
				if(tb != null) {
					tb.Command = cmd;
					tb.CommandTarget = mDummy;
					mToolbarItems[tag] = tb;
				}
			}
			foreach(var child in LogicalTreeHelper.GetChildren(elem).OfType<FrameworkElement>())
				SetMainWindow(child);
		}
	}
}
