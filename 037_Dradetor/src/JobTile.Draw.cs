using System.Threading.Tasks;

namespace Dradetor;

internal partial class JobTile
{
	/// <summary>Binds the tile to the job it shows (its data context) and draws the job icon.</summary>
	private async Task Draw()
	{
		if (DataContext is not JobVM vm)
			return;
		if (VM != vm)
		{
			if (VM != null)
				VM.PropertyChanged -= OnJobUpdate;
			VM = vm;
			VM.PropertyChanged += OnJobUpdate;
		}
		J = VM.Item;
		Children.Clear();
		await DrawIcon();
	}
}
