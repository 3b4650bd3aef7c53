/*
 * Settings objects whose properties keep their values in an SH-keyed dictionary on an ISheafSite.
 * Get looks in the site and then in each SHParent, so unset values are inherited. Save and Load
 * use reflection to turn the public properties into a curly-bracket text form, nesting sub-sheaf
 * properties, and PropToSH maps each property name to its SH key through a static cache. Set
 * raises a change event when the site implements INotifyPropChanged and the key has a matching
 * EProp. Rebase removes values that only repeat what a base chain already supplies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;

namespace Dradetor
{
    public partial class Sheaf
    {
		static readonly BindingFlags BindingFlags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public;
		static Dictionary<string, System.Tuple<SH, Type>> sPropToSH = new Dictionary<string, System.Tuple<SH, Type>>();

		public readonly ISheafSite Site;


		public enum ERepFormat
		{
			HTML = 0,
			PDF = 1,
		}

		protected Sheaf(ISheafSite site)
		{
			Site = site;
		}

		// Copies the values set directly on this sheaf's site into the other sheaf's site
		public void CopyTo(Sheaf other)
		{
			// Keys already in the other site are overwritten, and its other keys are kept.
			if (Site.SHDict == null)
				return;
			foreach (var a in Site.SHDict)
			{
				if (other.Site.SHDict == null)
					other.Site.SHDict = new Dictionary<SH, object>();
				other.Site.SHDict[a.Key] = a.Value;
			}
		}

		/// <summary>
		/// True when neither this sheaf nor any sub-sheaf has a writable property set directly on
		/// its own site; inherited values do not count.
		/// </summary>
		bool IsEmpty()
		{
			Type type = GetType();
			foreach (PropertyInfo prop in type.GetProperties(BindingFlags))
			{
				object val = prop.GetValue(this);
				if (val == null || prop.Name == "SSite")
					continue;
				Sheaf sub = val as Sheaf;
				if (sub != null)
				{
					if (!sub.IsEmpty())
						return false;
					continue;
				}
				if (!prop.CanWrite)
					continue;
				SH sh = PropToSH(type, prop.Name).Item1;
				if (Site.SHDict != null && Site.SHDict.ContainsKey(sh))
					return false;
			}
			return true;
		}

		public static void Rebase(ISheafSite baseSheaf, ISheafSite newSheaf)
		{
			Dictionary<SH, object> ndict = newSheaf.SHDict;
			if (ndict == null)
				return;
			// Keys are copied to a list so entries can be removed during the loop.
			foreach (SH sh in ndict.Keys.ToList())
			{
				object newVal = ndict[sh];
				object oldVal = null;
				ISheafSite s = baseSheaf;
				// The first site in the base chain that holds the key supplies the old value; if
				// none does, newVal is compared with null.
				while (true)
				{
					if (s.SHDict != null && s.SHDict.TryGetValue(sh, out oldVal))
						break;
					s = s.SHParent;
					if (s == null)
						break;
				}

				if (PX.Equal(newVal, oldVal))
					ndict.Remove(sh);
			}
		}

		public static void Load(Stream stm, Dictionary<SH, object> dict, Type t)
		{
			if (stm == null)
				return;
			using (StreamReader sr = new StreamReader(stm))
			{
				Dradetor.Internal.AuLoadState au = new Dradetor.Internal.AuLoadState(sr.ReadToEnd(), sr.GetFilename());
				// Skips the "(TypeName)" header token that Save writes.
				au.Next(); // (type)
				LoadImp(dict, au, t);
			}
		}

		static void LoadImp(Dictionary<SH, object> dict, Dradetor.Internal.AuLoadState au, Type t)
		{
			if (au.Next().Kind != Dradetor.Internal.AuToken.EKind.OpenCurly)
				throw new IOException("Expecting {");
			for (;;)
			{
				Dradetor.Internal.AuToken tok = au.Next();
				if (tok.Kind == Dradetor.Internal.AuToken.EKind.CloseCurly)
					break;
				if (tok.Kind != Dradetor.Internal.AuToken.EKind.Key)
					throw new IOException("Expecting key");
				string key = (string)tok.Data;
				System.Tuple<SH, Type> shTnfo = PropToSH(t, key);
				// Sub-sheaf values are read into the same flat dictionary, because keys are SH
				// values rather than paths.
				if (shTnfo.Item1 == SH.SubSheaf)
					LoadImp(dict, au, shTnfo.Item2);
				else if (shTnfo.Item2.IsArray)
				{
					object value = AuCurl.Load(au, AuType.Get(shTnfo.Item2));
					dict[shTnfo.Item1] = value;
				}
				else
				{
					// The value token is consumed even for unknown properties, so reading stays in
					// step with the text.
					tok = au.Next();
					if (shTnfo.Item1 != SH.Invalid)
						dict[shTnfo.Item1] = Converter.Convert(tok.Data, shTnfo.Item2);
				}
			}
		}

		private static Tuple<SH, Type> PropToSH(Type type, string name)
		{
			Tuple<SH, Type> tup;
			// The cache key includes the type name because different sheaf types can share
			// property names; unknown names are cached as SH.Invalid.
			string rpropName = type.Name + "." + name;
			if (!sPropToSH.TryGetValue(rpropName, out tup))
			{
				PropertyInfo pinfo = type.GetProperty(name);
				if (pinfo == null)
				{
					Debug.WarnOnce("Sheaf.Load, unknown property {0}", name);
					tup = Tuple.Create(SH.Invalid, typeof(object));
				}
				else if (typeof(Sheaf).IsAssignableFrom(pinfo.PropertyType))
					tup = Tuple.Create(SH.SubSheaf, pinfo.PropertyType);
				else
				{
					SH sh = SH.Invalid;
					// A non-sheaf property's name must also be an SH member name, or an
					// IOException is thrown.
					if (!Enum.TryParse<SH>(name, out sh))
						throw new IOException("Unknown SH:" + name);
					tup = Tuple.Create(sh, pinfo.PropertyType);
				}
				sPropToSH.Add(rpropName, tup);
			}
			return tup;
		}

		public void Save(StreamWriter sw, bool incremental = false)
		{
			Dradetor.Internal.AuSaveState aus = new Dradetor.Internal.AuSaveState();
			Type type = GetType();
			aus.Write("(" + type.Name + ")");
			SaveImp(aus, incremental);
			foreach (string line in aus.Text)
				sw.WriteLine(line);
		}

		private void SaveImp(Dradetor.Internal.AuSaveState aus, bool incremental)
		{
			aus.Indent("{{");
			Type type = GetType();
			foreach (PropertyInfo prop in type.GetProperties(BindingFlags))
			{
				object val = prop.GetValue(this);
				if (val == null || prop.Name == "SSite")
					continue;
				Sheaf sub = val as Sheaf;
				if (sub != null)
				{
					// In incremental mode an empty sub-sheaf is left out, and only keys set
					// directly on this site are written, so the output holds just the local
					// overrides.
					if (incremental && sub.IsEmpty())
						continue;
					aus.Write(prop.Name + ":");
					sub.SaveImp(aus, incremental);
					continue;
				}
				if (!prop.CanWrite)
					continue;

				if (incremental)
				{
					SH sh = PropToSH(type, prop.Name).Item1;
					if (Site.SHDict == null || !Site.SHDict.ContainsKey(sh))
						continue;
				}

				aus.Write(prop.Name + ":");

				Type t = val.GetType();
				// Arrays go through AuCurl; other values are written as quoted ToString text,
				// which LoadImp turns back with Converter.Convert.
				if (t.IsArray)
					AuCurl.Save(val, aus, t);
				else
				{
					aus.WriteQ(val.ToString());
					aus.Write("  ");
					aus.CBreak();
				}
			}
			aus.Outdent("}}");
			aus.Writeln();
		}

		protected T Get<T>(SH name)
		{
			// When the license check fails for this key, the default is returned without looking
			// at any dictionary.
			if (!Lic.CheckFeature(name))
				return default(T);
			ISheafSite s = Site;
			do
			{
				Dictionary<SH, object> dict = s.SHDict;
				object o;
				// The stored object is cast to T, so for value types it must unbox to exactly T.
				if (dict != null && dict.TryGetValue(name, out o))
					return (T)o;
				s = s.SHParent;
			} while (s != null);
			return default(T);
		}
		/// <summary>
		/// Caches which EProp matches each SH, found by parsing "SH" plus the key name; a failed
		/// parse caches default(EProp).
		/// </summary>
		static Dictionary<SH, EProp> sSHProp = new Dictionary<SH, EProp>();

		protected void Set<T>(SH name, T value)
		{
			if (Site.SHDict == null)
				Site.SHDict = new Dictionary<SH, object>();

			INotifyPropChanged onp = Site as INotifyPropChanged;
			if (onp != null)
			{
				lock (sSHProp)
				{
					EProp prop;
					if (!sSHProp.TryGetValue(name, out prop))
					{
						Enum.TryParse<EProp>("SH" + name.ToString(), out prop);
						sSHProp[name] = prop;
					}
					if (prop != EProp.AnyName)
					{
						// Compares with the effective value, inherited ones included, so an
						// unchanged value is neither written nor fired.
						if (object.Equals(this.Get<T>(name), value))
							return;
						Site.SHDict[name] = value;
						if (prop != EProp.AnyName)
							onp.PFire(prop);
						return;
					}
				}
			}

			// Sites without change notification, and keys with no matching EProp, just store the
			// value.
			Site.SHDict[name] = value;
		}

		// Legacy
		protected bool GetB(SH name)
		{
			return Get<bool>(name);
		}
		protected Color32 GetClr(SH name)
		{
			return Get<Color32>(name);
		}
		protected float GetF(SH name)
		{
			return Get<float>(name);
		}
		protected string GetS(SH name)
		{
			return Get<string>(name);
		}
		protected int GetN(SH name)
		{
			return Get<int>(name);
		}
		protected short GetSH(SH name)
		{
			return Get<short>(name);
		}
		protected FTolerance GetFT(SH name)
		{
			return Get<FTolerance>(name);
		}
	}
}
