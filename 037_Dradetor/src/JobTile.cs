/*
 * Shows a job as a tile that redraws through Draw when loaded and whenever its view model reports
 * an Item change. DrawIcon adds a JobIcon for the view model at (6, 6) on the dispatcher, only
 * while the tile is visible.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Dradetor.Controls;

namespace Dradetor;

internal partial class JobTile : DocTile
{
	private Job J;

	private JobVM VM;

	private bool mAsyncLoad = true;

	private static readonly double ItemWidth;

	private static readonly double ItemHeight;

	public JobTile()
	{
		base.Width = ItemWidth - 10.0;
		base.Height = ItemHeight - 10.0;
		base.Background = Brushes.Transparent;
		base.Loaded += OnTileLoaded;
		base.Unloaded += delegate
		{
			if (VM != null)
			{
				VM.PropertyChanged -= OnJobUpdate;
			}
		};
	}

	private async void OnTileLoaded(object sender, RoutedEventArgs e)
	{
		await Refresh();
	}

	private async Task Refresh()
	{
		// Draw is attempted up to ten times, waiting 10 ms after each IOException; any other
		// exception ends the loop.
		for (int i = 0; i < 10; i++)
		{
			try
			{
				await Draw();
			}
			catch (IOException)
			{
				Thread.Sleep(10);
				continue;
			}
			break;
		}
	}

	private async Task DrawIcon()
	{
		if (!base.IsVisible)
		{
			return;
		}
		await base.Dispatcher.BeginInvoke((Action)delegate
		{
			// Visibility is checked again because the tile may have been hidden before the
			// dispatcher ran this.
			if (base.IsVisible)
			{
				mAsyncLoad = false;
				WPFExtensions.Add((Canvas)this, (UIElement)new JobIcon(VM), 6.0, 6.0);
				PX.PumpMessages();
			}
		}, Array.Empty<object>());
	}

	private async void OnJobUpdate(object sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		if (e.PropertyName == "Item")
		{
			await Refresh();
		}
	}

	static JobTile()
	{
		ItemWidth = 270.0;
		ItemHeight = 185.0;
	}
}
