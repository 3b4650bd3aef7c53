// Stand-in for Inventor's user interface objects: the ribbons with their tabs, panels and command controls, and the
// control definitions (buttons) an add-in creates. Nothing is shown: they hold what the add-in adds, names must be
// unique as in Inventor, and ButtonDefinition.Execute raises OnExecute as a click on the button does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Inventor
{
	/// <summary>Items reachable by internal name or by 1-based index; an unknown one fails as in Inventor.</summary>
	internal sealed class Named<T> : IEnumerable where T : class
	{
		readonly List<T> mItems = new List<T>();
		readonly Func<T, string> mName;
		internal Named(Func<T, string> name) { mName = name; }

		internal int Count => mItems.Count;
		internal static COMException Invalid() => new COMException("The parameter is incorrect.", unchecked((int)0x80070057));

		internal T Find(string name) => mItems.FirstOrDefault(i => string.Equals(mName(i), name, StringComparison.OrdinalIgnoreCase));

		internal T this[object index] =>
			(index is string name ? Find(name) : mItems.ElementAtOrDefault(Convert.ToInt32(index) - 1)) ?? throw Invalid();

		/// <summary>Adds an item; a name already used fails.</summary>
		internal T Add(T item)
		{
			if (Find(mName(item)) != null)
				throw Invalid();
			mItems.Add(item);
			return item;
		}

		public IEnumerator GetEnumerator() => mItems.GetEnumerator();
	}

	internal sealed class InvUserInterfaceManager : UserInterfaceManager, Ribbons
	{
		readonly Named<InvRibbon> mRibbons = new Named<InvRibbon>(r => r.InternalName);

		internal InvUserInterfaceManager()
		{
			foreach (var name in new[] { "ZeroDoc", "Part", "Assembly", "Drawing", "Presentation" })
				mRibbons.Add(new InvRibbon(name));
		}

		public Ribbons Ribbons => this;
		public Ribbon this[object Index] => mRibbons[Index];
		public IEnumerator GetEnumerator() => mRibbons.GetEnumerator();
	}

	internal sealed class InvRibbon : Ribbon, RibbonTabs
	{
		readonly Named<InvRibbonTab> mTabs = new Named<InvRibbonTab>(t => t.InternalName);
		internal InvRibbon(string name) { InternalName = name; }

		public string InternalName { get; }
		public RibbonTabs RibbonTabs => this;
		public int Count => mTabs.Count;
		public RibbonTab this[object Index] => mTabs[Index];

		public RibbonTab Add(string DisplayName, string InternalName, string ClientId, string TargetTabInternalName = "", bool InsertBeforeTargetTab = false, bool Contextual = false) =>
			mTabs.Add(new InvRibbonTab(DisplayName, InternalName));

		public IEnumerator GetEnumerator() => mTabs.GetEnumerator();
	}

	internal sealed class InvRibbonTab : RibbonTab, RibbonPanels
	{
		readonly Named<InvRibbonPanel> mPanels = new Named<InvRibbonPanel>(p => p.InternalName);

		internal InvRibbonTab(string displayName, string internalName)
		{
			DisplayName = displayName;
			InternalName = internalName;
		}

		public string DisplayName { get; }
		public string InternalName { get; }
		public RibbonPanels RibbonPanels => this;
		public int Count => mPanels.Count;
		public RibbonPanel this[object Index] => mPanels[Index];

		public RibbonPanel Add(string DisplayName, string InternalName, string ClientId, string TargetPanelInternalName = "", bool InsertBeforeTargetPanel = false) =>
			mPanels.Add(new InvRibbonPanel(DisplayName, InternalName));

		public IEnumerator GetEnumerator() => mPanels.GetEnumerator();
	}

	internal sealed class InvRibbonPanel : RibbonPanel, CommandControls
	{
		readonly Named<InvCommandControl> mControls = new Named<InvCommandControl>(c => c.InternalName);

		internal InvRibbonPanel(string displayName, string internalName)
		{
			DisplayName = displayName;
			InternalName = internalName;
		}

		public string DisplayName { get; }
		public string InternalName { get; }
		public CommandControls CommandControls => this;
		public int Count => mControls.Count;
		public CommandControl this[object Index] => mControls[Index];

		public CommandControl AddButton(ButtonDefinition ButtonDefinition, bool UseLargeIcon = false, bool ShowText = true, string TargetControlInternalName = "", bool InsertBeforeTargetControl = false) =>
			mControls.Add(new InvCommandControl(ButtonDefinition ?? throw Named<InvCommandControl>.Invalid()));

		public IEnumerator GetEnumerator() => mControls.GetEnumerator();
	}

	internal sealed class InvCommandControl : CommandControl
	{
		internal InvCommandControl(ControlDefinition def) { ControlDefinition = def; }
		public string InternalName => ControlDefinition.InternalName;
		public ControlDefinition ControlDefinition { get; }
	}

	internal sealed class InvCommandManager : CommandManager, ControlDefinitions
	{
		readonly Named<InvButtonDefinition> mDefs = new Named<InvButtonDefinition>(d => d.InternalName);

		public ControlDefinitions ControlDefinitions => this;
		public int Count => mDefs.Count;
		public ControlDefinition this[object Index] => mDefs[Index];

		public ButtonDefinition AddButtonDefinition(string DisplayName, string InternalName, CommandTypesEnum Classification, object ClientId = null,
			string DescriptionText = "", string ToolTipText = "", object StandardIcon = null, object LargeIcon = null,
			ButtonDisplayEnum ButtonDisplay = ButtonDisplayEnum.kDisplayTextInLearningMode) =>
			mDefs.Add(new InvButtonDefinition(DisplayName, InternalName, ClientId as string ?? ""));

		public IEnumerator GetEnumerator() => mDefs.GetEnumerator();
	}

	internal sealed class InvButtonDefinition : ButtonDefinition
	{
		internal InvButtonDefinition(string displayName, string internalName, string clientId)
		{
			DisplayName = displayName;
			InternalName = internalName;
			ClientId = clientId;
		}

		public string DisplayName { get; set; }
		public string InternalName { get; }
		public string ClientId { get; }
		public bool Enabled { get; set; } = true;

		public event ButtonDefinitionSink_OnExecuteEventHandler OnExecute;

		/// <summary>Runs the command as a click on its button does; a disabled button does nothing.</summary>
		public void Execute()
		{
			if (Enabled)
				OnExecute?.Invoke(new InvNameValueMap());
		}
	}
}
