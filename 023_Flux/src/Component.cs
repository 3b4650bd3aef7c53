
/*
 * Keeps a cached list of components loaded from .comp files under the data folder, and matches
 * models against it by surface summary. The list is rebuilt when the folder's timestamp changes or
 * after Flush. Add and Delete also edit the cached list in place when it is already loaded.
 */
namespace Flux;

public class Component:Garnish
{
	static List<Component>? sAll;
	static DateTime sTimestamp;
	[Used]
	Component(){}

	public Component(Model3 model):base
	(
		model.Entities.OfType<E3Surface>().Select(a=>a.Surface),
		model.Owner.Info.SrcFilename
	)
	{
		Name = "<NAME>";
		ID   = "<ID>";

		//keep the guid from the existing matched component
		if(Match(model) is {} c)
			mGuid = c.GUID;
	}

	public void CopyTo(Part p)
	{
		p.Info.Name = Name;
		p.SurfaceModel.Entities.ForEach(a => a.Color = ClrIdentified);
		p.SurfaceModel.IsIdentified = true;
	}

	public static List<Component> All
	{
		get
		{
			var dir = FX.DataDir + "/Components";
			if(BA.UpdateDirTS(dir, ref sTimestamp))
				sAll = null;
			if(sAll == null)
			{
				sAll = [];
				// Every .comp file in any subfolder is loaded, and a file that throws while
				// loading is skipped.
				if(Directory.Exists(dir))
					foreach(var file in Directory.EnumerateFiles(dir, "*.comp", SearchOption.AllDirectories))
						try
						{
							var c = (Component) Load(file);
							sAll.Add(c);
						}
						catch
						{
	                  //ignore
						}
			}
			return sAll;
		}
	}

	public static void Add(Component c)
	{
		string dir = FX.DataDir + "/Components";
		Directory.CreateDirectory(dir);
		string fname = FX.SanitizeFilename(c.Name);
		string dst = dir + "/" + fname + ".comp";

		// A taken name gets a numeric suffix: if Bolt.comp exists, Bolt-1.comp and then
		// Bolt-2.comp are tried until one is free.
		if(File.Exists(dst))
		{
			int i = 1;
			while(true)
			{
				dst = $"{dir}/{fname}-{i}.comp";
				if(!File.Exists(dst))
					break;
				i++;
			}
		}

		c.Save(dst);
		sAll?.Add(c);
		FBoost.SetDeleted("Components/" + Path.GetFileName(dst),false);
	}

	public static void Delete(Component c)
	{
		try
		{
			if(BA.DeleteFile(c.mFilename))
				FBoost.SetDeleted("Components/" + Path.GetFileName(c.mFilename),true);
		}
		catch
		{}
		// The cached entry is removed even when the file delete fails or throws.
		sAll?.Remove(c);
	}

	public static void Flush()
	{
		sAll = null;
	}

	public static Component? Match(Model3 model)
	{
		return All.FirstOrDefault(a => a.Summary.Same(model.SurfaceSummary));
	}
}
