using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using Dradetor.Controls;

namespace Dradetor
{
	/// <summary>Size of a pane inside a details view.</summary>
	internal enum EPaneSize { Normal, Maximized }

	/// <summary>
	/// Base of the details views a list page pushes beside its list (job, layout and part
	/// details): a title, an optional thumbnail, the key/value details, the view's own content
	/// and a pane that holds the simulation. Its commands are mounted on the page's command bar.
	/// </summary>
	internal class ItemDetails : ContentControl, IVElement
	{
		protected readonly ItemsPanel Owner;
		protected bool mShowsThumbnail;
		protected bool mCmdMounted;
		protected FrameworkElement mMaximizedPane;
		protected Border mTitle, mThumb, mContent, mPane;
		protected KVPanel mKVP;
		ECmd[] mMountedCmds;
		ECmd mMode;

		public ItemDetails(ItemsPanel owner)
		{
			Owner = owner;
			ShortcutRouter.Register(this);
		}

		/// <summary>Raised after the simulation pane was mounted or cleared.</summary>
		public event Action SimMounted;

		/// <summary>The model shown.</summary>
		public IVModel VM { get; private set; }

		/// <summary>The view stack of the page the view is shown in.</summary>
		protected BladePanel VS => Owner.VS;

		public virtual void Refresh() { }

		public virtual void Set(IVModel vm) => VM = vm;

		public virtual void ResizePane(FrameworkElement pane, EPaneSize size)
		{
			mMaximizedPane = size == EPaneSize.Maximized ? pane : null;
		}

		protected bool IsSimOpen => mPane?.Child != null;

		/// <summary>A view collapsed in its blade stack counts as minimized.</summary>
		protected bool IsMinimized => !IsVisible;

		protected virtual ECmd Mode
		{
			get => mMode;
			set
			{
				mMode = value;
				if (mCmdMounted)
					MountCmds(mMountedCmds, value);
			}
		}

		protected void SetTitle(string title)
		{
			mTitle.Child = title.IsBlank() ? null : Markdown.Render(title, Theme.EFont.Label);
		}

		/// <summary>Mounts the view's commands on the page's command bar (the command host
		/// that hears ECmd.MountCmds); they come off again when the view unloads.</summary>
		protected void MountCmds(ECmd[] cmds, ECmd defCmd)
		{
			mMountedCmds = cmds;
			if (defCmd != ECmd.None)
				mMode = defCmd;
			mCmdMounted = PX.IssueCmd(ECmd.MountCmds, cmds, (CmdHandler)OnCommand, defCmd);
		}

		protected virtual bool OnCommand(ECmd cmd, object[] args) => false;

		/// <summary>Mounts the simulation of the selected item (or of the item shown) in the
		/// simulation pane, or clears the pane.</summary>
		protected virtual void MountSim(bool iMount = true)
		{
			var tech = (VM as IVList)?.Selection as ITechItem ?? VM as ITechItem;
			if (iMount && tech != null && tech.MountSim(mPane))
				mPane.Visibility = Visibility.Visible;
			else
			{
				mPane.Child = null;
				mPane.Visibility = Visibility.Collapsed;
			}
			SimMounted?.Invoke();
		}

		protected void OnItemUpdated(object sender, PropertyChangedEventArgs e)
		{
			Act.Delay(Refresh, 10);
		}

		protected override void OnInitialized(EventArgs e)
		{
			base.OnInitialized(e);
			var root = new DockPanel { LastChildFill = true }.SetMargin(5);
			Content = root;
			root.Add(mTitle = new Border().SetPadding(1), Dock.Top);
			root.Add(mThumb = new Border { Visibility = mShowsThumbnail ? Visibility.Visible : Visibility.Collapsed }, Dock.Top);
			root.Add(new ScrollViewer { Content = mKVP = new KVPanel(this), VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, Dock.Bottom);
			root.Add(mPane = new Border { Visibility = Visibility.Collapsed }, Dock.Bottom);
			root.Add(mContent = new Border());
			Focusable = false;
			Unloaded += (a, c) =>
			{
				if (mCmdMounted)
					PX.IssueCmd(ECmd.UnmountCmds, (CmdHandler)OnCommand);
				mCmdMounted = false;
			};
		}
	}

	/// <summary>Goes from a details list to the items selected in it.</summary>
	internal static class ItemDetailsNavigator
	{
		public static void GoTo(ListBox list)
		{
			if (list.SelectedItem is not IVModel vm)
				return;
			list.FocusItem(vm, false);
			Hub.SetSelection(list.SelectedItems.Cast<object>().ToList(), EModifiers.None);
		}
	}

	internal static class ItemDetailsExtensions
	{
		/// <summary>Adds the work steps of the parts, per process: pieces done of pieces to do.</summary>
		public static void AddWorksteps(this KVPanel kvp, IEnumerable<PartVM> parts)
		{
			var works = parts.Where(x => x?.WorkSteps != null).SelectMany(x => x.WorkSteps).ToList();
			if (works.Count == 0)
				return;
			kvp.BeginGroup(Str.WorkSteps);
			foreach (var grp in works.GroupBy(x => x.Process))
				kvp.Add(grp.Key, $"{grp.Sum(x => x.Total - x.Todo)} / {grp.Sum(x => x.Total)}");
		}
	}
}
