using System.Collections;
using JetBrains.Annotations;

namespace Flux;

[AttributeUsage(AttributeTargets.Method)]
[MeansImplicitUse]
public sealed class PostLoadAttribute : Attribute
{}

public abstract class AuStream
{
	public static void Save( object obj, string file )
	{	var stm = new AuWriter(obj).Save();
		File.WriteAllBytes( file, stm.Data );
	}
	public static object Load( Stream stm )
	{	ByteStm bs = new ByteStm( stm.ReadAllBytes() );
		return new AuReader(bs).Load();
	}
	public const byte AuVersion = 5;
	protected const int mSign = 0x1A6F2D3D;
	protected enum EToken
	{	Null = 1,
		NominalType, //Object is of the nominal type
		DerivedType, //Next is the derived type
		ObjectRef,
		PrimType,
		ClassType, //AllFields
		StructType, //AllFields
		ListType,
		DictType,
		EnumType,
		Epilogue,
	}
}

////////////////////////////////////////////////////////////////////////
//  Reader
////////////////////////////////////////////////////////////////////////

public sealed class AuReader : AuStream
{	object[] mAmbient;
	byte mVersion;
	readonly ByteStm mStm;
	int mRead;
	readonly Dictionary<Type,AuType> mAuTypes = new ();
	readonly List<object> mObjList = new ();
	readonly List<AuType> mTypes = new ();
	readonly HashSet<AuType> mPartial = new ();

	public AuReader( ByteStm stm )
	{	mStm = stm;
	}
	public object Load( params object[] ambient )
	{	mAmbient = ambient;
		if( mStm.ReadInt32()!=mSign ) Except.IOException( "Not an AU file" );
		mVersion = mStm.ReadByte();

		// Versions lower than 4 are too old to support
		if( mVersion<4 )
			Except.IOException(
				"Invalid AU version: This file was created by an\n" +
				"obsolete version of Flux, and cannot be opened." );
		if( mVersion>5 )
			Except.IOException(
				"Invalid AU version: This file was created by a more\n" +
				"recent version of Flux, and cannot be opened." );
		object o = ReadObj( GetAuType(typeof(object)) );
		if( BA.DeveloperMC )
		{	// Check for epilogue
			if( ReadToken()!=AuStream.EToken.Epilogue || mStm.ReadIntV()!=mObjList.Count )
				throw new CodingError(2);
		}
		return o;
	}
	AuStream.EToken ReadToken() => (AuStream.EToken)mStm.ReadByte();

	AuType GetAuType( Type type )
	{	if( !mAuTypes.TryGetValue(type,out AuType au) )
			mAuTypes[ type ] = au = new AuType(type,false);
		return au;
	}

	AuType ReadTypeId( bool expanded=true )
	{
		// Check for null id
		int index = mStm.ReadIntV();
		if( index==-1 ) return null;

		// Type in list already
		if( index<mTypes.Count )
		{	// A partial type referenced again in expanded form is followed by its field list
			if( expanded && mPartial.Contains(mTypes[index]) ) ReadFieldList( mTypes[index] );
			return mTypes[index];
		}
		if( index!=mTypes.Count ) Except.IOException( "Unexpected type ID" );

		AuType au = null;
		var token = ReadToken(); switch( token )
		{
		case AuStream.EToken.PrimType:
		{	mTypes.Add( au = GetAuType(BA.FindType(mStm.ReadString())) );
			break;
		}
		case AuStream.EToken.EnumType:
		{	mTypes.Add( au = GetAuType(BA.FindType(mStm.ReadString())) );
			if( mVersion >= 5 ) au.ElemType = [ AuType.Get( BA.FindType(mStm.ReadString()) ) ];
			break;
		}
		case AuStream.EToken.ListType:
		{	Type nom = BA.FindType( mStm.ReadString() );
			if( nom.IsArray )
			{	// Can't know sizes a priori, so cannot be done non-recursively
				mTypes.Add( au = GetAuType(nom) );
				au.ElemType[0] = ReadTypeId();
			} else
			{	// Create generic type from nominal type
				Type temp = nom.MakeGenericType( typeof(string) );

				// Create AuType and add to list
				mTypes.Add( au = new AuType(temp,false) );

				// Get type of list element
				AuType elem = ReadTypeId();
				au.ElemType[0] = elem;

				// Create type from it and replace dummy
				temp = nom.MakeGenericType( elem.Type );
				au.Type = temp;
				mAuTypes[temp] = au;
			}
			break;
		}
		case AuStream.EToken.DictType:
		{
			//  Note:
			//  We can't guarantee that intrinsic values already exist in our
			//  list, different schemas may have different layouts, despite
			//  having the same names and types.
			string nom = mStm.ReadString();
			Type temp = BA.FindType( nom );

			// We have to hold a slot, since these objects cannot be indexed before we know
			// what they are, they must be added now so they take the right slot, though
			int hold = mTypes.Count;
			mTypes.Add( null );

			// Get element types
			AuType keyt = ReadTypeId();
			AuType valt = ReadTypeId();

			// Make generic type from type
			temp = temp.MakeGenericType( keyt.Type, valt.Type );

			// Create AuType and add to list
			mTypes[hold] = au = GetAuType( temp );
			au.ElemType[0] = keyt;
			au.ElemType[1] = valt;
			break;
		}

		// Class or struct - same thing except type name
		case AuStream.EToken.ClassType:
		case AuStream.EToken.StructType:
			au = new AuType();
			mTypes.Add( au );

			au.Fields = new List<AuField>(); // Not used for primitives
			au.Type = BA.FindType( mStm.ReadString() );
			mAuTypes[ au.Type ] = au;

			// Version
			au.Version = mStm.ReadIntV();

			// Read and stash base-class, do not read into base.Fields
			au.Base = ReadTypeId( expanded );

			// Fields
			ReadFieldList( au );
			break;

		default:
			Except.IOException( "Unknown type-type found" );
			break;
		}

		return au;
	}

	void ReadFieldList( AuType au )
	{	int nFields = mStm.ReadIntV();
		if( nFields==-1 ) { mPartial.Add( au ); return; }
		mPartial.Remove( au );
		au.Fields.Clear();

		//  We need to know what fields in this AuType are properties, but
		//  this can't be determined from AuFields, so therefore we check
		//  what is true in the local class
		AuType dummy = AuType.Get( au.Type );

		for( int i=0; i<nFields; ++i )
		{	string name = mStm.ReadString(), altName = mStm.ReadString();
			// The writer expands a field's type unless the field is kept by id, by guid or as a rung
			var knownField = dummy.GetField( altName ?? name );
			var af = new AuField
			{	Name = name,
				AltName = altName,
				FieldAuType = ReadTypeId( knownField?.StreamTactic is not (EStreamTactic.ById or EStreamTactic.BySId or EStreamTactic.ByGuid or EStreamTactic.Rung) ),
				Tag = (EFieldTag)mStm.ReadIntV(),
				Owner = au,
			};
			// If this type actually knows about itself, set IsProperty
			if( knownField!=null ) af.IsProperty = knownField.IsProperty;
			au.Fields.Add( af );
		}
		// A base still partial is followed by its field list, as its field values come with ours
		if( au.Base!=null && mPartial.Contains(au.Base) ) ReadFieldList( au.Base );
	}

////////////////////////////////////////////////////////////////////////
//  Read-Object
////////////////////////////////////////////////////////////////////////

		object ReadObj( AuType nominal, object premade=null )
		{	AuType origNominal = nominal;
			
			// Objects get read the right way
			if( nominal.IsReferenceType )
			{	// Objects might have null pointers to other objects
				var token = ReadToken();
				// Nominal type, read all
				if( token==AuStream.EToken.NominalType ) { if( mPartial.Remove( nominal ) ) ReadFieldList( nominal ); }
				else
				if( token==AuStream.EToken.Null ) return null;
				// Always check for backward reference
				else
				if( token==AuStream.EToken.ObjectRef )
				{	int nextRef = mStm.ReadIntV();
					return mObjList[ nextRef ];
				}
				// Get the derived nominal type
				else
				if( token==AuStream.EToken.DerivedType ) nominal = ReadTypeId();
				else Except.IOException( "AU stream damaged" );
			}

			switch( nominal.Kind )
			{
			case ETypeKind.Primitive:
			case ETypeKind.Enum:
			case ETypeKind.ByteArray:
			{	var o = nominal.FromBytes( mStm );
				if( origNominal.IsReferenceType ) mObjList.Add( o );
				return o;
			}

			case ETypeKind.Class:
			case ETypeKind.Struct:
			{	// Construct the object
				var o = nominal.New();

				// Add object to list
				if( origNominal.IsReferenceType ) mObjList.Add( o );
				
				Dictionary<string,object> extra = null;
				// Read fields
				foreach( AuField af in nominal.AllFields ) switch( af.StreamTactic )
				{	case EStreamTactic.Skip: continue;
					case EStreamTactic.Rung: af.SetValue( o, BA.NextRung(), ref extra); continue;
					case EStreamTactic.Ambient: af.SetValue( o, mAmbient.FirstOrDefault(a=>a.GetType()==af.FieldAuType.Type), ref extra ); continue;
					case EStreamTactic.Stream: af.SetValue( o, ReadObj(af.FieldAuType), ref extra ); continue;
					case EStreamTactic.Uplink:
					{	object value = ReadObj( af.FieldAuType );
						if( value==null ) value = mAmbient.FirstOrDefault(a=>a.GetType()==af.FieldAuType.Type);
						af.SetValue( o, value, ref extra );
						continue;
					}
					case EStreamTactic.ById: af.SetById( o, mStm.ReadIntV(), null ); continue;
					case EStreamTactic.BySId: af.SetBySId( o, mStm.ReadString() ); continue;
					case EStreamTactic.ByGuid: af.SetByGuid( o, mStm.ReadGuid(), null ); continue;
					default: Except.Incomplete( "Can't read StreamTactic.{0}", af.StreamTactic ); continue;
				}
				nominal.InvokePostLoad( o, extra );
				return o;
			}

			case ETypeKind.List:
			case ETypeKind.IArray:
			{	// Get element count and type
				int nel = mStm.ReadIntV();
				AuType elType = nominal.ElemType[0];

				// Special case for arrays
				if( nominal.Type.IsArray || nominal.Kind is ETypeKind.IArray )
				{	var array = Array.CreateInstance( elType.Type, nel );
					if( nominal.Kind!=ETypeKind.IArray ) mObjList.Add( array );
					for( int i=0; i<nel; ++i )
						array.SetValue( ReadObj(elType), i );
					if( nominal.Kind is ETypeKind.IArray ) return Converter.Convert( array, nominal.Type );
					return array;
				}

				// Create list
				IList list;
				if( premade!=null ) list = (IList)premade;
				else list = (IList) Activator.CreateInstance( nominal.Type );
				mObjList.Add( list );

				// Read elements
				for( int i=0; i<nel; ++i ) list.Add( ReadObj(elType) );
				return list;
			}

			case ETypeKind.Dict:
			{	int nel = mStm.ReadIntV();
				var instance = (IDictionary)nominal.New();
				mObjList.Add( instance );
				AuType keyType = nominal.ElemType[0], valType = nominal.ElemType[1];
				for( int i=0; i<nel; ++i )
				{	object key = ReadObj( keyType );
					object val = ReadObj( valType );
					instance[key] = val;
				}
				return instance;
			}

			default:
				Except.Incomplete( "AuReader.ReadObj({0})", nominal.Kind );
				return null;
			}
		}
}
