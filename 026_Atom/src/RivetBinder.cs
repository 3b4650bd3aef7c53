/*
 * Reflection binder for Rivet. It defers to the default binder, and when method binding fails it
 * picks the first candidate whose parameter count matches and whose every argument can be
 * converted. ChangeType tries the default conversion and then Converter.Convert, and CanChangeType
 * turns that into a yes/no test by catching the exception.
 */
using System;
using System.Text;
using System.Reflection;
using System.Globalization;

namespace Atom
{
	/// <summary>
	/// A binder for Rivet so we can convert pretty much anything to pretty much anything.
	/// </summary>

	public class RivetBinder:Binder
	{
		public override FieldInfo BindToField( BindingFlags bindingAttr, FieldInfo[] match, object value, CultureInfo culture )
		{
			return Type.DefaultBinder.BindToField( bindingAttr, match, value, culture );
		}

		public override MethodBase BindToMethod( BindingFlags bindingAttr, MethodBase[] match, ref object[] args, ParameterModifier[] modifiers, CultureInfo culture, string[] names, out object state )
		{
			try
			{
				// The default binder is tried first, so exact and standard matches keep the usual
				// overload resolution.
				return Type.DefaultBinder.BindToMethod( bindingAttr, match, ref args, modifiers, culture, names, out state );
			}
			catch( Exception )
			{
				// Candidates are tried in the order reflection supplies them, and the first whose
				// arguments all convert wins, not the closest match.
				foreach( var minfo in match )
				{
					var pi = minfo.GetParameters();

					if( pi.Length != args.Length )
						continue;

					bool argsConvert = true;
					for( int i = 0; i < pi.Length; i++ )
						if( ! CanChangeType( args[i], pi[i].ParameterType, culture ) )
						{
							argsConvert = false;
							break;
						}

					if( argsConvert )
					{
						// No reordering state is kept, since arguments are matched by position
						// only.
						state = null;
						return minfo;
					}
				}

				throw new Exception( "Method not found" );
			}
		}

		public override object ChangeType( object value, Type type, CultureInfo culture )
		{
			object obj;

			// A null value stays null for a reference type; otherwise it throws here, and CanChangeType reports that as no match.
			if( value == null && ! type.IsValueType )
				obj = null;
			else if( value.GetType() == type )
				obj = value;
			else
			{
				try
				{
					obj = Type.DefaultBinder.ChangeType( value, type, culture );
				}
				catch( Exception )
				{
					// Runs only when the default binder fails; if Converter.Convert also throws,
					// CanChangeType reports false.
					obj = Converter.Convert( value, type );
				}
			}

			return obj;
		}

		bool CanChangeType( object value, Type type, CultureInfo culture )
		{
			try
			{
				// The converted value is discarded; this call only checks that conversion does not
				// throw.
				ChangeType( value, type, culture );
				return true;
			}
			catch( Exception )
			{
				return false;
			}
		}

		public override void ReorderArgumentArray( ref object[] args, object state )
		{
			Type.DefaultBinder.ReorderArgumentArray( ref args, state );
		}

		public override MethodBase SelectMethod( BindingFlags bindingAttr, MethodBase[] match, Type[] types, ParameterModifier[] modifiers )
		{
			return Type.DefaultBinder.SelectMethod( bindingAttr, match, types, modifiers );
		}

		public override PropertyInfo SelectProperty( BindingFlags bindingAttr, PropertyInfo[] match, Type returnType, Type[] indexes, ParameterModifier[] modifiers )
		{
			return Type.DefaultBinder.SelectProperty( bindingAttr, match, returnType, indexes, modifiers );
		}
	}
}
