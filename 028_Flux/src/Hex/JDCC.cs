/*
 * Builds JSON text by hand, builds XML over an XDocument, and writes entries into a zip archive.
 * JDoc keeps a stack of open scopes and writes each token as its own indented line ending in a
 * comma; closing a scope strips the last comma before writing the closer. XDoc keeps a stack of
 * open elements, and its add and set calls act on the top one. JBlock and XBlock push in their
 * constructor and pop in Dispose, so a using block matches each push with one pop.
 */
namespace Flux.Hex
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Linq;
	using System.Text;
	using System.Xml.Linq;

	public class JDoc
	{
		/// <summary>
		/// Begin marks an object opened by Push(); when it is the last scope on the stack, Pop
		/// writes "}" with no trailing comma.
		/// </summary>
		private enum EState { Begin, List, Dict }
		
		private readonly StringBuilder mSB;
		private readonly Stack<EState> mStates = new Stack<EState>();
		private readonly int mIndentStep = 2;
		private int mIndent;
		/// <summary>
		/// When false, the next Write skips its indent. RemoveComma clears it so an empty list
		/// closes on the same line.
		/// </summary>
		bool miUseIndent = true;

		public static JDoc Make() => new JDoc();

		private JDoc() => mSB = new StringBuilder();

		public void Clear()
		{
			mSB.Clear();
			mIndent = 0;
		}

		/// <summary>
		/// Needs a matching push, because popping an empty stack throws. Example: Push(), Set("a",
		/// 1), Pop() gives "{", then "  \"a\": 1" with its comma stripped, then "}".
		/// </summary>
		public JDoc Pop()
		{
			RemoveComma();
			mIndent -= mIndentStep;
			switch (mStates.Pop())
			{
				case EState.Begin: Write((mStates.Count == 0 ? "}" : "},")); break;
				case EState.Dict: Write("},"); break;
				case EState.List: Write("],"); break;
			}
			return this;
		}

		/// <summary>
		/// IList values become a named list whose elements go through PushValue, so nested lists
		/// recurse. Null becomes "" and is written as a quoted empty string. Only double quotes are
		/// escaped in strings. Bools are lowercased. Doubles and floats use "0.0#####", so 3 gives
		/// "3.0" and 0.1234567 gives "0.123457".
		/// </summary>
		public JDoc Set(string key, object value)
		{
			if (value is IList ilist)
			{
				PushList(key);
				foreach (object x in ilist)
				{
					PushValue(x);
				}
				this.Pop();
			}
			else
			{
				// A blank key writes a bare value, as list elements need.
				key = key.IsBlank() ? "" : $"\"{key}\": ";
				var obj = value ?? "";
				var val =
					obj is Enum || obj is Guid ? $"\"{value}\""
					: obj is string str ? "\"" + str.Replace("\"", "\\\"") + "\""
					: obj is bool boo ? boo.ToString().ToLower()
					: obj is double dbl ? dbl.ToString("0.0#####").Unminus()
					: obj is float sing ? sing.ToString("0.0#####").Unminus()
					: value.ToString();
				Write(key + val + ",");
			}
			return this;
		}

		public JDoc PushValue(object value) => Set("", value);

		public JDoc Push() => Push("", EState.Begin);

		public JDoc PushList(string name) => Push(name, EState.List);

		public JDoc PushDict(string name = "") => Push(name, EState.Dict);

		private JDoc Push(string name, EState state)
		{
			mStates.Push(state);
			switch (state)
			{
				case EState.Begin: Write("{"); break;
				case EState.Dict: Write(string.IsNullOrEmpty(name) ? "{" : "\"" + name + "\": {"); break;
				case EState.List: Write("\"" + name + "\": ["); break;
			}
			mIndent += mIndentStep;
			return this;
		}

		/// <summary>
		/// Reads the character just before the trailing newline of the last line. A comma there is
		/// dropped so the scope's last member has none. A '[' means the list is still empty: its
		/// newline is removed, so PushList("x") then Pop() gives "\"x\": [],". Any push leaves
		/// enough text for the index.
		/// </summary>
		private void RemoveComma()
		{
			int i = mSB.Length - 1 - Environment.NewLine.Length;
			char ch = mSB[i];
			if (ch == ',')
				mSB.Remove(i, 1);
			if (ch == '[')
			{
				mSB.Remove(i + 1, Environment.NewLine.Length);
				miUseIndent = false;
			}

		}

		private void Write(string str, bool newLine = true)
		{
			if (miUseIndent)
			{
				for (int i = 0; i < mIndent; i++)
				{
					mSB.Append(' ');
				}
			}
			if (newLine)
				mSB.AppendLine(str);
			else
				mSB.Append(str);

			miUseIndent = true;
		}


		public override string ToString() => mSB.ToString();
	}




	public class XElem
	{
		private readonly XElement mElem;

		internal XElem(XElement elem) => mElem = elem;

		/// <summary>
		/// The attribute must exist, since its Value is read directly.
		/// </summary>
		public object GetValue(string attrib) => mElem.Attribute(attrib).Value;

		public XElem GetXElem(string name) => new XElem(mElem.Element(name));

		public void SetValue(string attrib, object value)=>mElem.Attribute(attrib).SetValue(value);

		public XElement Elem=>mElem;
	}

	public class XDoc
	{
		private readonly XDocument mDoc;
		/// <summary>
		/// Holds the open elements; Add, Set, SetValue, SetCData and SetNamespace all act on the
		/// top one and need one open.
		/// </summary>
		private readonly Stack<XElement> mItems = new Stack<XElement>();

		public static XDoc Make() => new XDoc();

		public XDoc(string text)
		{
			mDoc = XDocument.Load(new System.IO.StringReader(text));
		}

		public static implicit operator XDocument(XDoc doc) => doc.mDoc;

		public XElement Root => mDoc.Root;

		public void Add(XElem elem)
		{
			if (elem != null)
				 mItems.Peek().Add(elem.Elem);
		}

		public void Add(XAttribute attribute) => mItems.Peek().Add(attribute);

		public void Clear()
		{
			mItems.Clear();
			mDoc.Root.Remove();
		}

		/// <summary>
		/// Searches the whole document and returns null when no element has that name.
		/// </summary>
		public XElem Find(string name)
		{
			var elem=mDoc.Descendants(name).FirstOrDefault();
			return elem == null ? null : new XElem(elem);
		}

		private XDoc()
		{
			mDoc = new XDocument();
		}

		public XDoc Pop()
		{
			mItems.Pop();
			return this;
		}

		public XDoc Push(string name)
		{
			XElement elem = new XElement(name);
			PushElement(elem);
			return this;
		}

		/// <summary>
		/// The first element pushed on an empty stack becomes the document root; each later one is
		/// added as a child of the current top.
		/// </summary>
		public XDoc PushElement(XElement item)
		{
			if (mItems.Count == 0)
				mDoc.Add(item);
			else
				mItems.Peek().Add(item);
			mItems.Push(item);
			return this;
		}

		public XDoc Push(string ns, string name)
		{
			XNamespace nspace = ns;
			XElement elem = new XElement(nspace + name);
			if (mItems.Count == 0)
				mDoc.Add(elem);
			else
				mItems.Peek().Add(elem);
			mItems.Push(elem);

			return this;
		}

		/// <summary>
		/// Adds a child holding the value as text and leaves the parent on top.
		/// </summary>
		public XDoc PushPop(string name, object value)
		{
			var doc = this.Push(name);
			doc.mItems.Peek().SetValue(value);
			doc.Pop();
			return this;
		}

		public XDoc PushPop(string name) => this.Push(name).Pop();

		public XDoc Set(string attrib, object value)
		{
			mItems.Peek().SetAttributeValue(attrib, value);
			return this;
		}

		public XDoc SetCData(string value)
		{
			mItems.Peek().Add(new XCData(value));
			return this;
		}

		public XDoc SetValue(object value)
		{
			mItems.Peek().SetValue(value);
			return this;
		}

		public XDoc SetDeclaration(string version, string encoding, string standalone)
		{
			mDoc.Declaration = new XDeclaration(version, encoding, standalone);
			return this;
		}

		public XDoc SetNamespace(string ns, object value)
		{
			mItems.Peek().SetAttributeValue(XNamespace.Xmlns + ns, value);
			return this;
		}

		public XDoc SetNamespace(string ns, string ns2, object value)
		{
			XNamespace nspace = ns;
			mItems.Peek().SetAttributeValue(nspace + ns2, value);
			return this;
		}

		public override string ToString() => mDoc.ToString();

		/// <summary>
		/// XDocument.ToString omits the declaration, so it is prepended here; without a declaration
		/// the result starts with a bare newline.
		/// </summary>
		public string ToStringWithDeclaration() =>
			mDoc.Declaration?.ToString() + System.Environment.NewLine + mDoc?.ToString();
	}

	public class JBlock:IDisposable
	{
		private readonly JDoc mDoc;

		public JBlock(JDoc j)
		{
			mDoc = j;
			mDoc.Push();
		}

		public enum E { Dict, List, None }

		/// <summary>
		/// None opens a dictionary, the same as Dict.
		/// </summary>
		public JBlock(JDoc j,E type, string name)
		{
			switch (type)
			{
				case E.Dict: mDoc = j; mDoc.PushDict(name); break;
				case E.List: mDoc = j; mDoc.PushList(name); break;
				case E.None: mDoc = j; mDoc.PushDict(name); break;
			}
				
		}
		
		public void Dispose() => mDoc.Pop();
	}

	public class XBlock : IDisposable
	{
		private readonly XDoc mDoc;

		public XBlock(XDoc doc, string name)
		{
			mDoc = doc;
			mDoc.Push(name);
		}

		public XBlock(XDoc doc, string nspace, string name)
		{
			mDoc = doc;
			mDoc.Push(nspace, name);
		}

		public XBlock(XDoc doc, string name, string attr, object value)
		{
			mDoc = doc;
			mDoc.Push(name).Set(attr, value);
		}

		public void Dispose() => mDoc.Pop();
	}

	public class ZDoc
	{
		private readonly System.IO.Compression.ZipArchive mDoc;

		public static ZDoc Make(string name) => new ZDoc(name);

		/// <summary>
		/// FileMode.Create overwrites an existing file. Close must be called to finish the archive.
		/// </summary>
		public ZDoc(string name)
		{
			mDoc = new System.IO.Compression.ZipArchive(
				System.IO.File.Open(name, System.IO.FileMode.Create),
				System.IO.Compression.ZipArchiveMode.Create
				);
		}

		public ZDoc(System.IO.Stream stm)
		{
			mDoc = new System.IO.Compression.ZipArchive(stm, System.IO.Compression.ZipArchiveMode.Create);
		}

		/// <summary>
		/// Byte arrays are written as they are and immutable arrays are copied; anything else is
		/// written as the UTF-8 bytes of its ToString.
		/// </summary>
		public void AddFile(string name, object content)
		{
			var entry = mDoc.CreateEntry(name);
			using (var stream = entry.Open())
			{
				var bytes =
					content is byte[] bb ? bb
					: content is System.Collections.Immutable.ImmutableArray<byte> ab ? ab.ToArray()
					: System.Text.Encoding.UTF8.GetBytes(content.ToString() ?? "");
				stream.Write(bytes, 0, bytes.Length);
			}
		}

		public void Close() => mDoc.Dispose();
	}



}
