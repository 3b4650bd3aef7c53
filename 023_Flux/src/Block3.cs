/*
 * Holds a named group of entities, with an optional material name and property map, that inserts
 * place into a model.
 */
namespace Flux;

public class Block3 {
	readonly Entity3[] mEnts;
	readonly string mName;
	readonly string mMatlName;
	readonly Dictionary<string, string> mMiscProps;

	public Entity3[] Ents => mEnts;
	public string Name => mName;
	public string MatlName => mMatlName;
	public Dictionary<string, string> MiscProps => mMiscProps;

	public Block3(string name, IEnumerable<Entity3> ents, string matlName = null, Dictionary<string, string> props = null) {
		mName = name;
		// Copies the sequence into an array once.
		mEnts = ents.ToArray();
		mMatlName = matlName;
		mMiscProps = props;
	}

	[Used]
		Block3() { }
}
