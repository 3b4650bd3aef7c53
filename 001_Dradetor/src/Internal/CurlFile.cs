using System.Text;

namespace Dradetor.Internal
{
	/// <summary>
	/// Reads a .curl file without its classes: objects become dictionaries of their keys, lists
	/// become lists, dictionaries (&lt;k=v ...&gt;) dictionaries, and every other value its text.
	/// </summary>
	internal static class CurlFile
	{
		/// <summary>The file's root object, or null when it is missing or cannot be read.</summary>
		public static IDictionary<string, object> Load(string file)
		{
			try
			{
				return file.IsFile() ? Load(new StreamReader(file), file) : null;
			}
			catch
			{
				return null;
			}
		}

		public static IDictionary<string, object> Load(Stream stm)
		{
			try
			{
				return stm is null ? null : Load(new StreamReader(stm), null);
			}
			catch
			{
				return null;
			}
		}

		static IDictionary<string, object> Load(TextReader tr, string file)
		{
			using (tr)
			{
				var L = new AuLoadState(tr.ReadToEnd(), file) { AnyClass = true };
				var t = L.Next();
				// The namespace header
				if (t.Kind == AuToken.EKind.BareString)
					t = L.Next();
				if (t.Kind == AuToken.EKind.EndOfFile)
					return null;
				L.Unget(t);
				return Value(L) as IDictionary<string, object>;
			}
		}

		static object Value(AuLoadState L)
		{
			var t = L.Next();
			// A class name in front of a value is skipped.
			while (t.Kind == AuToken.EKind.Classname)
				t = L.Next();
			switch (t.Kind)
			{
				case AuToken.EKind.OpenCurly:
					var obj = new Dictionary<string, object>();
					while ((t = L.Next()).Kind == AuToken.EKind.Key)
						obj[(string)t.Data] = Value(L);
					if (t.Kind != AuToken.EKind.CloseCurly)
						L.Error("Expecting }");
					return obj;

				case AuToken.EKind.OpenSquare:
					var list = new List<object>();
					while ((t = L.Next()).Kind != AuToken.EKind.CloseSquare)
					{
						if (t.Kind == AuToken.EKind.EndOfFile)
							L.Error("Expecting ]");
						L.Unget(t);
						list.Add(Value(L));
					}
					return list;

				case AuToken.EKind.OpenAngle:
					var dict = new Dictionary<string, object>();
					while ((t = L.Next()).Kind != AuToken.EKind.CloseAngle)
					{
						if (t.Kind == AuToken.EKind.EndOfFile)
							L.Error("Expecting >");
						L.Unget(t);
						var key = Value(L)?.ToString();
						if (L.Next().Kind != AuToken.EKind.Equals)
							L.Error("Expecting =");
						dict[key] = Value(L);
					}
					return dict;

				case AuToken.EKind.BareString:
				case AuToken.EKind.B64String:
					return t.Data;
			}
			L.Error("Unexpected {0}", t.Kind);
			return null;
		}
	}
}
