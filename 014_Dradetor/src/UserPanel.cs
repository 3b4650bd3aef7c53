/*
 * Shows every non-engine user as a tile in a wrapping list with an add-user button, and registers
 * UserGlob as the glob for UserTile. Refresh rebuilds the tiles from User.All and points each
 * tile's List back at this panel, which is how UserGlob's previous/next buttons reach GoTo. GoTo
 * moves the selection by an offset through Wrap and publishes it to Hub.Selection. A right click
 * on an item calls GoTo(0), which republishes the current selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Flux;
using static Dradetor.Theme;

namespace Dradetor
{
	public class UserPanel: Border, IVList, IVElement
	{
		
		#region UI

		protected override void OnInitialized(EventArgs e)
		{
			var dock = new DockPanel().SetMargin(5);
			Child = dock;

			var buts = new StackPanel
			{
				Orientation = Orientation.Horizontal
			}.SetMargin(6,0,0,8); dock.Add(buts, Dock.Top);
			{
				var but = UI.MakeButton(Str._UsrAdd);
				but.MinWidth = 100;
				buts.Add(but);
				but.Command = new RelayCommand(AddNewUser);
			}

			ItemList = new ListBox
			{
				Background = Brushes.Transparent,
				Focusable = false,
			}.SetBorder(0); dock.Add(ItemList, Dock.Top);
			ScrollViewer.SetHorizontalScrollBarVisibility(ItemList, ScrollBarVisibility.Hidden);
			ItemList.SetItemEventHandler(MouseRightButtonUpEvent, new MouseButtonEventHandler(HandleItemClick));

			// Cells are 10 larger than ItemWidth/ItemHeight and each tile is 10 smaller, so a
			// 270-wide cell slot holds a 260-wide tile in a 280-wide cell.
			ItemList.SetVWrapPanel(UserTile.ItemWidth + 10, UserTile.ItemHeight + 10);
					
			Refresh();

			base.OnInitialized(e);
		}

		public ListBox ItemList;
		static UserPanel()
		{
			Glob.Register(typeof(UserTile), typeof(UserGlob));
		}

		public void Refresh()
		{
			ItemList.ItemsSource = (mList =  User.All.Where(x => !x.IsEngine())
				.Select(x => new UserTile(x){List = this}).ToList());
		}

		#endregion
				
		#region Misc
		
		private List<UserTile> mList;
			
		/// <summary>
		/// With exec false it only reports the command as runnable. Otherwise the list is rebuilt
		/// only when the hub returns a user and User.Add accepts it.
		/// </summary>
		private bool AddNewUser(bool exec)
		{
			if (!exec)
				return true;
			var u = Hub.DoUserOp(EUserOp.Add, "?");
			if (u != null && User.Add(u))
			{
				Refresh();
				return true;
			}
			return false;
		}

		public IVModel Selection
		{
			get => ItemList.SelectedItem as IVModel;
			set
			{
				if (ItemList.SelectedItem != value)
					ItemList.SelectedItem = value;
			}
		}
		public bool GoTo(int at)
		{
			if (mList.IsBlank()) return false;
			// The current index is shifted by at through Wrap over the list count. With no
			// selection, IndexOf gives -1 as the starting index.
			int i = mList.IndexOf(Selection).Wrap(mList.Count, at);
			var st = mList[i];
			var selection = st as IVModel;
			Selection = st;
			Hub.Selection = selection;
			return true;
		}
		public void Select(IVModel vm, ESelect flags = default)
		{
		}
		protected virtual void HandleItemClick(object sender, MouseButtonEventArgs e)
		{
			GoTo(0);
		}
		
		public class UserTile: Canvas, IVModel, IVElement, System.ComponentModel.INotifyPropertyChanged
		{
			public static readonly double ItemWidth = 270;
			public static readonly double ItemHeight = 100;
			public Image Img;
			private User U;
			
			public UserTile(): this(null) {}
			public UserTile(User user)
			{
				U = user;
				Width = ItemWidth - 10;
				Height = ItemHeight - 10;
				Background = Brushes.Transparent;
				Loaded += OnItemLoaded;
			}

			public string Title => U.FullName;

			private void OnItemLoaded(object sender, RoutedEventArgs e)
			{
				// LoadItem is tried up to 10 times, sleeping 10 ms after each IOException. Any
				// other exception is not caught here.
				for (int i = 0; i < 10; i++)
				{
					try { LoadItem();
					}
					catch (System.IO.IOException) {
						Thread.Sleep(10);
						continue;
					}
					break; 
				}
			}

			private void LoadItem()
			{
				Children.Clear();
				// A tile built with the parameterless constructor takes its user from DataContext
				// when it loads.
				if (U == null)
					U = DataContext as User;
				if (U == null) return;
				// Text rows start 85 to the right, clear of the 64-pixel icon placed at 6,6. The
				// email row is added only when the email isn't blank.
				double dx = 85;
				double y = 1;
				// The icon is created once per tile and reused on later reloads.
				if (Img == null)
					Img = UI.GetUIIcon("user", 64, UI.EIconStyle.Normal).ToImage(64);
				this.Add(Img, 6, 6);
				this.AddRowText(U.FullName, dx, ref y, Theme.EFont.Heading);
				this.AddRowText(U.Login ?? "", dx, ref y, Theme.EFont.Base);
				this.AddRowText(U.Roles.XL() ?? "", dx, ref y, Theme.EFont.Base);
				if (!U.Email.IsBlank())
					this.AddRowText(U.Email ?? "", dx, ref y, Theme.EFont.Base);
			}

			#region IVModel

			public void Refresh()
			{
				LoadItem();
			}
			
			public Bag Obj => U;
			
			public IVList List { get; set; }

			#endregion

			public bool IsSelected { get; set; }

			#region INPC

			public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
			#endregion

			public bool CanApplyTransition(TArgs args)
			{
				return false;
			}
		}

		private class UserGlob: Glob
		{
			private User mU;
			private IVModel mModel;

			/// <summary>
			/// The base glob receives the user object, and the tile is kept for refresh and
			/// navigation.
			/// </summary>
			public UserGlob(UserTile tile) : base(tile.Obj)
			{
				mU = (User)tile.Obj;
				mModel = tile;
			}

			public override void GetUI(List<GElement> set)
			{
				base.GetUI(set);
				set.AddHeader(mU.Login);
				set.AddButton(EGTag.EditUserInformation, () => EditUser(EUserOp.Modify));
				set.AddButton(EGTag.ChangePassword, () => EditUser(EUserOp.Password, false));
				set.AddNavigate(GNavigate.EDir.Prev, EGTag.Prev, () => mModel.List.GoTo(-1));
				set.AddNavigate(GNavigate.EDir.Next, EGTag.Next, () => mModel.List.GoTo(1));
			}

			private void EditUser(EUserOp op, bool refresh = true)
			{
				// Password changes pass refresh false, so the tile is redrawn only after a
				// successful modify.
				if (Hub.DoUserOp(op, mU.Login) != null && refresh) mModel.Refresh();
			}

			protected override void OnDetach()
			{
				base.OnDetach();
			}
		}
		#endregion
	}
}
