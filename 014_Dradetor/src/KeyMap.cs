/*
 * Routes key presses that the focused control does not use to a priority-ordered list of listener
 * callbacks, and lets framework elements declare shortcut methods with attributes.
 * KeyNotify.Inject is the entry point. It checks menu and modal state, asks CanHandleKey whether
 * the focused element keeps the key, then offers the key to each listener in EClient order until
 * one returns true. ShortcutRouter joins that list once, as a MainWindow client, on its first
 * Register call. It scans each registered element's methods for Shortcut attributes when the
 * element loads, and drops entries whose element is no longer loaded. Both classes keep their
 * state in shared static lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;

namespace Dradetor
{
	public static class KeyNotify
	{
		/// <summary>
		/// Declaration order is the dispatch priority: Inject offers a key to lower values first,
		/// so CurrentOperation is asked before AssyTree.
		/// </summary>
		public enum EClient
		{
			CurrentOperation,
            PanelNavigate,
			ModeBar,
			Navigator,
			TechAgent,
			PXWindow,
			GlobPanel,
			CmdPanel,
			CmdPanel1,
			CmdPanel2,
			CmdBar,
			EditorWindow,
			MainWindow,
			AssyTree
		}

		private struct Entry : IComparable<Entry>
		{
			public EClient Client;
			public Func<Key, bool> Func;

	        /// <summary>
	        /// Orders entries by client ordinal alone, so two entries with the same client compare
	        /// equal and their relative order after List.Sort is not fixed.
	        /// </summary>
	        public int CompareTo(Entry other)
	        {
		        return (int)Client - (int)other.Client;
	        }
        }

        static List<Entry>	mListeners = new List<Entry>();

		/// <summary>
		/// Captured on the first Listen call; Inject reads it without a null check, so at least one
		/// Listen must come before any Inject.
		/// </summary>
		static InputManager	mIM; 

		public static void Listen(EClient client, Func<Key, bool> func)
		{
			if(mIM == null)
				mIM = InputManager.Current;
			
			// Re-sorting after each add keeps mListeners in priority order, which Inject relies
			// on; more than 16 entries is passed to Debug.Suspicious but still accepted.
			mListeners.Add(new Entry { Client = client, Func = func });
			mListeners.Sort();
			if(mListeners.Count > 16)
				Debug.Suspicious(34);
		}

		public static void StopListening(
		Func<Key, bool> keyHandler)
		{
			// Matches by delegate equality (same target and method); only the first match is
			// removed, so a handler added twice needs two calls, and an unknown handler is
			// ignored.
			int index = mListeners.FindIndex(a => a.Func == keyHandler);
			if(index != -1)
				mListeners.RemoveAt(index);
		}

		public static bool CanHandleKey(Key key)
		{
			return CanHandleKey(Keyboard.FocusedElement, key);
		}

		/// <summary>
		/// Reports whether the focused element will use the key itself, judged by the short name of
		/// its runtime type. For example, Left in a TextBox gives true, Enter in a TextBox gives
		/// false, Up in a ComboBox gives true, and no focused element gives false.
		/// </summary>
		static bool CanHandleKey(IInputElement elem, Key key)
		{
			if(elem == null)
				return false;

			string	name = elem.GetType().Name;

			if(key == Key.Left ||
			   key == Key.Right)
				if(name == "TextBox" || name == "PromptBox" || name == "PXSpinBox" || name == "PasswordBox")
					return true;

			// These keys are always left to the listeners, even inside text inputs, so Enter and
			// Escape reach them from a field.
			if(key == Key.PageDown || key == Key.PageUp ||
				key == Key.Enter || key == Key.Escape)
				return false;

			if(key == Key.Up || key == Key.Down)
				if(name == "ComboBox")
					return true;

			if(name == "TextBox" || name == "PXPromptBox" || name == "PXSpinBox" || name == "PasswordBox")
				return true;

			return false;
		}

		public static bool Inject(Key key)
		{
			// While a menu is active or the thread is modal, keys are dispatched only when
			// PX.TopWindow is a GlobHost; otherwise false leaves the key to normal processing.
			if(mIM.IsInMenuMode || ComponentDispatcher.IsThreadModal) {// don't mess with menu shortcuts
				if(!(PX.TopWindow is GlobHost))
					return false;
			}

			if(CanHandleKey(Keyboard.FocusedElement, key))	// The element that is going to consume the key
				return false;
			
			// Iterating a copy lets a listener call Listen or StopListening during dispatch
			// without disturbing the loop; the first listener returning true ends it.
			foreach(Entry entry in mListeners.ToList())
				if(entry.Func(key))
					return true;

			return false;
		}
	}

//----------------------------------------------------------------------------

	[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
	public sealed class ShortcutAttribute : Attribute
	{
		public		Key							Key;
		/// <summary>
		/// Left at the default EModifiers value by the single-argument constructor.
		/// </summary>
		public		EModifiers					Modifier;

		public ShortcutAttribute(Key k)
		{
			Key = k;
		}

		public ShortcutAttribute(EModifiers m, Key k)
		{
			Key = k;
			Modifier = m;
		}
	}

    public struct ShortcutKey : IEquatable<ShortcutKey>
    {
        public Key Key;
        public EModifiers Modifier;

        public override int GetHashCode()
        {
            // Multiplication binds before XOR, so this is (17 * key hash) ^ modifier hash; equal
            // values give equal hashes, as Equals requires.
            return 17 * Key.GetHashCode() ^ Modifier.GetHashCode();
        }

        public bool Equals(ShortcutKey other)
        {
            return Key == other.Key && Modifier == other.Modifier;
        }

        public override bool Equals(object obj)
        {
            if(obj == null) return false;
            // Only an exact ShortcutKey can match; a boxed value of any other type is unequal.
            if(obj.GetType() != typeof(ShortcutKey)) return false;
            return Equals((ShortcutKey)obj);
        }

        public override string ToString()
        {
            string str = Key.ToString();
            // Gives "A" for a bare key A and "<modifier name> + A" when a modifier is set.
            if(Modifier != EModifiers.None)
                str = Modifier.ToString() + " + " + str;
            return str;
        }
    }
    public static class ShortcutRouter
    {
        /// <summary>
        /// One reflected shortcut method bound to the element it is invoked on. SendKey means the
        /// method takes a single ShortcutKey argument; CheckReturn means its bool result decides
        /// whether the key counts as handled.
        /// </summary>
        class HandlerInfo
        {
            public FrameworkElement Node;
            public System.Reflection.MethodInfo Method;
            public bool SendKey;
            public bool CheckReturn;
            public ShortcutKey[] Shortcuts;
        }

        /// <summary>
        /// Set once KeyWatch has joined KeyNotify, so repeated Register calls add only one
        /// listener.
        /// </summary>
        static bool siWired = false;
        static List<HandlerInfo> sHandlers = new List<HandlerInfo>();

        public static void Register(FrameworkElement node)
        {
            SetupWiring();
            // Handlers are scanned on each load; an element that is already loaded is scanned at
            // once because its Loaded event has already passed.
            node.Loaded += Node_Loaded;
            node.Unloaded += Node_Unloaded;
            if(node.IsLoaded)
                SetupEvents(node);
        }

        static void Node_Loaded(object sender, RoutedEventArgs e)
        {
            if(!(sender is FrameworkElement node)) return;
            SetupEvents(node);
        }

        static void Node_Unloaded(object sender, RoutedEventArgs e)
        {
            // Materialising with ToArray first keeps sHandlers from changing while GetHandlers is
            // still walking it.
            GetHandlers(sender as FrameworkElement).ToArray().ForEach(info => sHandlers.Remove(info));
        }

        static void SetupWiring()
        {
            if(siWired) return;
            KeyNotify.Listen(KeyNotify.EClient.MainWindow, KeyWatch);
            siWired = true;
        }

        static bool KeyWatch(Key K)
        {
            // Keys typed into a TextBox or any subclass never reach shortcut methods.
            if(Keyboard.FocusedElement is TextBox)
                return false;

            if(sHandlers.Count == 0)
                return false;

            // The key is paired with the modifier state from Hub.Modifiers, so a method marked for
            // a key plus modifier matches only while that modifier is held.
            ShortcutKey key = new ShortcutKey { Key = K, Modifier = Hub.Modifiers };
            // GetHandlers walks sHandlers from the end, so handlers of the most recently loaded
            // elements are tried first.
            HandlerInfo[] handlers = GetHandlers(null).ToArray();

            bool didHandle = false;
            foreach(var info in handlers)
            {
                if(!info.Shortcuts.Contains(key)) continue;
                object[] param = null;
                if(info.SendKey) param = new object[] { key };
                object ret = info.Method.Invoke(info.Node, param);
                didHandle = true;
                // A void method counts as handled; a bool method that returns false lets the
                // search continue to the next match.
                if(info.CheckReturn) didHandle = (bool)ret;
                if(didHandle) break;
            }

            return didHandle;
        }

        static void SetupEvents(FrameworkElement node)
        {
            // Scanning only when the element has no live handlers stops a repeated Loaded from
            // registering its methods twice.
            if(GetHandlers(node).IsBlank())
            {
                foreach(var meth in node.GetType().GetMethods(
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic))
                {
                    if(meth.DeclaringType == typeof(System.Object)) continue;
                    // Inherited attributes count too; a method with several Shortcut attributes
                    // yields one handler covering all of its keys.
                    var attrs = meth.GetCustomAttributes(typeof(ShortcutAttribute), true);
                    if(attrs.IsBlank()) continue;
                    var shortcuts = attrs
                        .OfType<ShortcutAttribute>()
                        .Select(a => new ShortcutKey { Key = a.Key, Modifier = a.Modifier })
                        .ToArray();                    
                    var info = new HandlerInfo { Node = node, Method = meth, Shortcuts = shortcuts };
                    var param = meth.GetParameters();
                    if(param.Length == 1 && param[0].ParameterType == typeof(ShortcutKey))
                        info.SendKey = true;
                    var retParam = meth.ReturnParameter;
                    if(retParam != null && retParam.ParameterType == typeof(bool))
                        info.CheckReturn = true;
                    sHandlers.Add(info);
                }
            }
        }

        static IEnumerable<HandlerInfo> GetHandlers(FrameworkElement node)
        {
            // Walking backwards means removing entry i leaves the indexes still to visit
            // unchanged. Unloaded elements are pruned lazily, only as far as the caller
            // enumerates.
            for(int i = sHandlers.Count - 1; i >= 0; i--)
            {
                var info = sHandlers[i];
                if(!info.Node.IsLoaded)
                    sHandlers.Remove(info);
                else if(node == null || info.Node == node)
                   yield return info;
            }
        }

    }
//----------------------------------------------------------------------------
}
