namespace Flux;

/// <summary>
/// Base class for any 3d entity that lends itself to thickness.
/// Each part has one .Leeward part and any number of .Windward parts.
/// </summary>
public abstract class E3Thick : Entity3 {
	public abstract void PrepareToRemove();
	public abstract void Detach(E3Thick other);
	public abstract void FlushTrueShape();

	public class Edge {
		public int NContour;
		public int NEdge;
		public Point3 A;
		public Point3 B;

		public Point3 Mid;		// cached midpoint
	
		public Vector3 InVec;
	}

	public abstract E3Thick Leeward { get; set; }
	public abstract Mesh3 ThickMesh { get; }
	public abstract void UpdateThickness(double oldT, double newT, bool outer);
	public abstract IEnumerable<E3Thick> Windward { get; set; }
	public abstract E3Thick Mirrored();

	public virtual void MakeTrueShape() { }

	public bool DontCheckOverlaps {
		get => Get(E3Flags.DontCheckOverlaps);
		set => Set(E3Flags.DontCheckOverlaps, value);
	}

	public bool IsFlangeInHole {
		get => Get(E3Flags.FlangeInHole);
		set => Set(E3Flags.FlangeInHole, value);
	}

	public bool FlipColor {
		get => Get(E3Flags.FlipColor);
		set => Set(E3Flags.FlipColor, value);
	}

	public bool FlipMetaCAM {
		get => Get(E3Flags.FlipMetaCAM);
		set => Set(E3Flags.FlipMetaCAM, value);
	}

	/// <summary>
	/// Thickness always comes from the layer, so Layer must be set before this is read.
	/// </summary>
	public double Thickness => Layer.Thickness;

	protected Mesh3 _thickMesh;
	[Flags]
	public enum EEdges {
		Thickness	= 1,
		Holes		= 2,
		Curved		= 4,
		MidThickness= 8	// draw lines in the exact middle of the thickness
	} 

	/// <summary>All parts connecting to the windward side, and recursively, their descendants.</summary>
	public IEnumerable<E3Thick> WindwardDescendants {
		get {
			// Direct windward parts come first, then each branch's descendants, recursing with no
			// guard against cycles.
			foreach (var sf in Windward)
				yield return sf;
			foreach (var sf in Windward)
				foreach (var c in sf.WindwardDescendants)
					yield return c;
		}
	}

	/// <summary>Get a connected run of E3Thick in no particular order</summary>
	public E3Thick[] GetConnected() {
		// Walks both the leeward link and the windward links; null links are skipped and the set
		// stops revisits, so cycles terminate.
		var tset = new HashSet<E3Thick>();
		var work = new Queue<E3Thick> { this };

		while (work.Count > 0) {
			var t = work.Dequeue();
			if (t == null || !tset.Add(t))
				continue;
			work.Enqueue(t.Leeward);
			foreach (var wt in t.Windward)
				work.Enqueue(wt);
		}

		return tset.ToArray();
	}

	protected E3Thick() { }
}
