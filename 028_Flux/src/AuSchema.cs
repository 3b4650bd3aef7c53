/*
 * Captures the version numbers and the name-sorted list of class and struct types known to AuType,
 * leaving out the schema's own types, reflection types and kinds that need no field layout.
 */
namespace Flux;

/// <summary>Type containing schema of some Au stream</summary>
public class AuSchema
{	int Version, TypeCount;
	string FluxVersion;
	List<AuType> Types;
	AuSchema(){} //AU
	public AuSchema( int version, string fluxversion )
	{	Version = version;
		FluxVersion = fluxversion;
		Types = AuType.All.ToList();
		Types.Remove( AuType.Get(typeof(AuType)) );
		Types.Remove( AuType.Get(typeof(AuField)) );
		Types.Remove( AuType.Get(typeof(AuSchema)) );
		Types.Remove( AuType.Get(typeof(object)) );
		// Iterating backwards lets RemoveAt drop entries without skipping any.
		for( int i=Types.Count-1; i>=0; --i )
		{	Type t = Types[i].Type;
			if( t==typeof(AuType) || t==typeof(AuField) || t==typeof(AuSchema) )
			{	Types.RemoveAt( i );
				continue;
			}
			if( t.FullName=="System.Type" || t.FullName=="System.Reflection.FieldInfo" )
			{	Types.RemoveAt( i );
				continue;
			}
			switch( Types[i].Kind )
			{
				case ETypeKind.Primitive:
				case ETypeKind.Enum:
				case ETypeKind.ByteArray:
				case ETypeKind.List:
				case ETypeKind.Dict:
				case ETypeKind.Special:
					Types.RemoveAt( i );
					break;
			}
		}
		TypeCount = Types.Count;
		Types = Types.OrderBy(a=>a.Name).ToList();
	}
}
