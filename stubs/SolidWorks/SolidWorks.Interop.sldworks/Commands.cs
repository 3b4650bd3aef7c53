// Stand-in for SolidWorks' CommandManager, command groups, CommandManager tabs and tab boxes (the add-in's menus,
// toolbars and ribbon tabs), as SolidWorks.Interop.sldworks exposes them. Nothing is shown: they hold the commands an
// add-in adds, so SldWorksClass.RunCommand can find a command's callback and enable method by its id.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SldWorks
{
	internal sealed class SwCommandManager : CommandManager
	{
		readonly SldWorksClass mApp;
		internal readonly int Cookie;
		readonly Dictionary<int, SwCommandGroup> mGroups = new Dictionary<int, SwCommandGroup>();
		readonly List<SwCommandTab> mTabs = new List<SwCommandTab>();

		internal SwCommandManager(SldWorksClass app, int cookie)
		{
			mApp = app;
			Cookie = cookie;
		}

		internal SwCommandItem FindCommand(int id) =>
			mGroups.Values.Where(g => g.Active).SelectMany(g => g.Items).FirstOrDefault(i => i != null && i.CommandID == id);

		public CommandGroup CreateCommandGroup(int UserID, string Title, string ToolTip, string Hint, int Position) =>
			mGroups[UserID] = new SwCommandGroup(mApp) { Title = Title };

		public bool RemoveCommandGroup(int UserID) => mGroups.Remove(UserID);

		public CommandTab GetCommandTab(int DocumentType, string Name) =>
			mTabs.FirstOrDefault(t => t.DocumentType == DocumentType && t.Name == Name);

		public CommandTab AddCommandTab(int Type, string Name)
		{
			if (GetCommandTab(Type, Name) != null)
				return null;
			var tab = new SwCommandTab { DocumentType = Type, Name = Name };
			mTabs.Add(tab);
			return tab;
		}

		public bool RemoveCommandTab(CommandTab Tab) => Tab is SwCommandTab t && mTabs.Remove(t);

		public bool RemoveFlyoutGroup(int UserID) => false;
	}

	internal sealed class SwCommandItem
	{
		internal string Name, CallbackFunction, EnableMethod;
		internal int UserID, MenuTBOption, CommandID = -1;
	}

	internal sealed class SwCommandGroup : CommandGroup
	{
		readonly SldWorksClass mApp;
		internal string Title;
		internal bool Active;
		/// <summary>The items in order; null marks a spacer.</summary>
		internal readonly List<SwCommandItem> Items = new List<SwCommandItem>();

		internal SwCommandGroup(SldWorksClass app) { mApp = app; }

		public string LargeIconList { get; set; }
		public string SmallIconList { get; set; }
		public string LargeMainIcon { get; set; }
		public string SmallMainIcon { get; set; }
		public bool HasToolbar { get; set; }
		public bool HasMenu { get; set; }

		public int AddCommandItem2(string Name, int Position, string HintString, string ToolTip, int ImageListIndex, string CallbackFunction, string EnableMethod, int UserID, int MenuTBOption)
		{
			Items.Add(new SwCommandItem { Name = Name, CallbackFunction = CallbackFunction, EnableMethod = EnableMethod, UserID = UserID, MenuTBOption = MenuTBOption });
			return Items.Count - 1;
		}

		public bool AddSpacer2(int Position, int MenuTBOption)
		{
			Items.Add(null);
			return true;
		}

		/// <summary>Adds the group's menu and toolbar; from now on each item has its command id.</summary>
		public bool Activate()
		{
			foreach (var item in Items)
				if (item != null && item.CommandID < 0)
					item.CommandID = mApp.NextCommandID++;
			Active = true;
			return true;
		}

		public int get_CommandID(int Index) =>
			Index >= 0 && Index < Items.Count && Items[Index] != null ? Items[Index].CommandID : -1;
	}

	internal sealed class SwCommandTab : CommandTab
	{
		internal int DocumentType;
		readonly List<SwCommandTabBox> mBoxes = new List<SwCommandTabBox>();

		public string Name { get; set; }

		public CommandTabBox AddCommandTabBox()
		{
			var box = new SwCommandTabBox();
			mBoxes.Add(box);
			return box;
		}

		public int GetCommandTabBoxCount() => mBoxes.Count;

		/// <summary>The boxes come back as in the interop library: the first of them.</summary>
		public CommandTabBox IGetCommandTabBoxes(int Count) => Count > 0 ? mBoxes.FirstOrDefault() : null;

		public bool RemoveCommandTabBox(CommandTabBox Box) => Box is SwCommandTabBox b && mBoxes.Remove(b);
	}

	internal sealed class SwCommandTabBox : CommandTabBox
	{
		readonly List<int> mIDs = new List<int>();

		static IEnumerable<int> Ids(object ids) =>
			ids is int one ? new[] { one } : ids is System.Collections.IEnumerable e ? e.Cast<object>().Select(Convert.ToInt32) : Enumerable.Empty<int>();

		public bool AddCommands(object CommandIDs, object TextType)
		{
			mIDs.AddRange(Ids(CommandIDs));
			return true;
		}

		public bool RemoveCommands(object CommandIDs) => Ids(CommandIDs).Count(mIDs.Remove) > 0;
	}
}
