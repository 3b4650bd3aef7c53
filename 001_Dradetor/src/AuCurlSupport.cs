/*
 * Reads and writes object graphs in a text format. Load reads the whole text into an AuLoadState,
 * takes an optional comma-separated namespace line and a class name, and then builds the value
 * recursively by its AuType kind. While loading, L.Objects holds the chain of objects under
 * construction, outermost first. L.Fields holds the field being filled, so nested objects can link
 * to ancestors and collections can refill the parent's existing instance. Saving goes through
 * DoSave, which gathers lines in an AuSaveState and adds a namespace header only when extra
 * namespaces were used.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using Dradetor.Internal;

namespace Dradetor;

public static partial class AuCurl
{
    /// <summary>
    /// Lookup table for ASCII characters; IsSpl treats any character of 128 or above as not
    /// special.
    /// </summary>
    static readonly bool[] sSpl = new bool[128];
    static AuCurl()
    {
        string spl = "\"{}()<>[ ]=:;#@$%&\\~\r\n\t\0";
        foreach (char ch in spl)
            sSpl[ch] = true;
    }

    public static bool IsSpl(char ch) { return (ch < 128) && sSpl[ch]; }

    /// <summary>
    /// The parse also runs inside the try, so any exception, including a parse error, returns null.
    /// </summary>
    public static object Load(string filename)
    {
        try
        {
            using var sr = new StreamReader(filename);
            return Load(sr);
        }
        catch
        {
            //Could not even open the file.
            return null;
        }
    }
    
    public static object Load(Stream stm)
    {
        try
        {
            // Disposing the StreamReader also closes stm.
            using var sr = new StreamReader(stm);
            return Load(sr);
        }
        catch(Exception)
        {
            //Could not even open the file.
            return null;
        }
    }

    public static object Load(TextReader sr)
    {
        string filename = sr.GetFilename();
        var L = new AuLoadState(sr.ReadToEnd(), filename);

        var t = L.Next();

        // Namespaces
        if (t.Kind == AuToken.EKind.BareString)
        {
            // For example, "A.B, C" adds the namespaces "A.B" and "C".
            L.Namespaces.AddRange(((String)t.Data).Split(',').Select(a => a.Trim()));
            t = L.Next();
        }

        // End of File
        if (t.Kind == AuToken.EKind.EndOfFile)
            return null;

        // Class Name
        if (t.Kind != AuToken.EKind.Classname)
            L.Error("Expecting class-name");

        // The class-name token carries the Type that the top-level value is loaded as.
        return Load(L, AuType.Get((Type)t.Data));
    }

    public static void Save(object obj, string filename)
    {
        using var tw = new StreamWriter(filename);
        DoSave(obj, tw, false);
    }

    public static void SaveTestFile(object obj, string filename, IEnumerable<AuField> fields=null)
    {
        using var tw = new StreamWriter(filename);
        DoSave(obj, tw, true, fields);
    }

    public static void Save(object obj, Stream stm, bool leaveopen=false)
    {
        // The writer wraps stm, and disposing it also closes the stream. With leaveopen the writer
        // is only flushed, so the stream stays usable.
        var tw = new StreamWriter(stm);
        try
        {
            DoSave(obj, tw, false);
            tw.Flush();
        }
        finally
        {
            if (!leaveopen)
                tw.Dispose();
        }
    }

    internal static void DoSave(object obj, TextWriter tw, bool istestfile, IEnumerable<AuField> fields=null)
    {
        var S = new AuSaveState { IsTestFile = istestfile, SerializableFields = fields };
        Save(obj, S, null, null);
        S.Writeln();

        // A header such as "<A, B>" is inserted as the first line only when more namespaces were
        // recorded than the defaults.
        if (S.Namespaces.Count > PX.DefaultNamespaces.Length)
            S.Text.Insert(0, $"<{String.Join(", ", S.Namespaces)}>");

        foreach (string line in S.Text)
            tw.WriteLine(line.TrimEnd());
    }

    static void Assert(AuLoadState L, AuToken t, AuToken.EKind kind)
    {
        // Throws with the current file, line and column.
        if (t.Kind != kind)
            throw new FileParseException(L.Filename, L.LineNo, L.ColNo, "Expecting {0}", kind);
    }

    public static object Load(AuLoadState L, AuType au)
    {
        AuToken t;
        object self;
        switch (au.Kind)
        {
            case ETypeKind.Class:
            case ETypeKind.Struct:
                // An optional class-name prefix replaces the nominal type. If that type is not a
                // class or struct, the rest is loaded as that kind instead.
                t = L.Next();
                if (t.Kind == AuToken.EKind.Classname)
                {
                    au = AuType.Get((Type)t.Data);
                    if (au.Kind != ETypeKind.Class && au.Kind != ETypeKind.Struct)
                        return Load(L, au);
                    t = L.Next();
                }
                Assert(L, t, AuToken.EKind.OpenCurly);
                self = au.New();

                // load UplinkSpecial fields first, if there are any
                if (L.Objects.Count > 0)
                {
                    // Each Uplink field receives the innermost enclosing object whose type matches
                    // exactly, so an ancestor of a subclass type does not match. For a field of
                    // type object, it receives the innermost enclosing object. If nothing matches,
                    // null is set. This runs before self is pushed, so self is never its own
                    // uplink.
                    foreach (var af in au.AllFields.Where(a => a.CurlTactic == ECurlTactic.Uplink))
                    {
                        var link = L.Objects.LastOrDefault(o => o.GetType() == af.MType);
                        if (link == null && af.MType == typeof(object))
                        {
                            // if cast to object load link section
                            link = L.Objects.LastOrDefault();
                        }

                        af.SetValue(self, link);
                    }
                }

                // Defaults are applied before any keys are read, so values in the text override
                // them.
                foreach (var af in au.AllFields.Where(a => a.Default != null))
                    af.SetValue(self, af.Default);

                // Pushed so that nested values see self as their parent and a possible uplink
                // target.
                L.Objects.Add(self);

                for (; ; )
                {
                    t = L.Next();
                    if (t.Kind == AuToken.EKind.CloseCurly)
                        break;

                    Assert(L, t, AuToken.EKind.Key);
                    AuField af = au.GetField((String)t.Data);
                    // The current field is tracked so that list and dictionary loading can find
                    // and reuse the collection already in it.
                    L.Fields.Push(af);
                    switch (af.CurlTactic)
                    {
                        case ECurlTactic.ByName:
                            t = L.Next();
                            af.SetByName(self, t.Data.ToString(), L.Objects);
                            break;

                        case ECurlTactic.ById:
                        case ECurlTactic.ByUid:
                            t = L.Next();
                            // ById and ByUid both read the token as an int.
                            af.SetById(self, PX.Convert<int>(t.Data), L.Objects);
                            break;

                        case ECurlTactic.ByGuid:
                            t = L.Next();
                            af.SetByGuid(self, PX.Convert<Guid>(t.Data), L.Objects);
                            break;

                        default: //case ECurlTactic.Value
                            // WriteOnly fields are still parsed, so their tokens are consumed, but
                            // the value is discarded.
                            if (af.CurlTactic != ECurlTactic.WriteOnly) 
                            { 
                                var val = Load(L, af.FieldAuType);
                                af.SetValue(self, val);
                            }
                            else
                                Load(L, af.FieldAuType);

                            break;
                    }
                    L.Fields.Pop();
                }

                // Popped before PostLoad runs, so self is no longer on the ancestor chain.
                L.Objects.RemoveLast();

                // The type's post-load method is called with no arguments once all fields are set.
                if (au.PostLoad != null)
                    au.PostLoad.Invoke(self, BA.NoObjs);
                return self;

            case ETypeKind.Primitive:
            case ETypeKind.Nullable:
            case ETypeKind.Enum:
                // Scalars take exactly one token, converted to the target type.
                return Converter.Convert(L.Next().Data, au.Type);

            case ETypeKind.List:
                var objects = new List<object>();
                t = L.Next();
                Assert(L, t, AuToken.EKind.OpenSquare);
                var elem_au = au.ElemType[0];
                // Null is pushed so that elements do not mistake the list's field for their own.
                L.Fields.Push(null);
                for (; ; )
                {
                    t = L.Next();
                    if (t.Kind == AuToken.EKind.CloseSquare)
                        break;
                    // The token is put back so the element loader sees its own first token.
                    L.Unget(t);

                    var o = Load(L, elem_au);
                    objects.Add(o);
                }
                L.Fields.Pop();

                // Arrays are rebuilt at the exact count with the element type.
                if (au.Type.BaseType == typeof(Array))
                {
                    Array val = Array.CreateInstance(au.ElemType[0].Type, objects.Count);
                    for (int i = 0; i < objects.Count; i++)
                        val.SetValue(objects[i], i);

                    return val;
                }
                else if (au.Type.Name == "AList`1")
                {
                    dynamic val = Activator.CreateInstance(au.Type);
                    foreach (var o in objects)
                        val.AddRaw(o);

                    return val;
                }

                // An existing collection on the parent field is cleared and filled in place, so
                // objects holding that instance stay linked to it. A new one is created only when
                // the field is null or there is no parent field.
                IList la = null;
                if (L.Objects.Count > 0 && L.Fields.Peek() != null)
                {
                    la = (IList)L.Fields.Peek().GetValue(L.Objects.Last());
                }

                la ??= (IList)Activator.CreateInstance(au.Type);
                la.Clear();
                foreach (object o in objects)
                    la.Add(o);
                return la;

            case ETypeKind.ByteArray:
                t = L.Next();
                Assert(L, t, AuToken.EKind.B64String);
                // The text is Base64 decoded and then decompressed.
                return (Convert.FromBase64String((String)t.Data)).Decompressed();

            case ETypeKind.Dict:
                IDictionary d = null;
                // As with lists, a dictionary already held in the parent field is cleared and
                // refilled in place.
                if (L.Objects.Count > 0 && L.Fields.Peek() != null)
                    d = (IDictionary)L.Fields.Peek().GetValue(L.Objects.Last());

                d ??= (IDictionary)Activator.CreateInstance(au.Type);
                d.Clear();
                t = L.Next();
                // Entries take the form key = value inside angle brackets.
                Assert(L, t, AuToken.EKind.OpenAngle);
                var keyt = au.ElemType[0];
                var valt = au.ElemType[1];
                L.Fields.Push(null);
                for (; ; )
                {
                    t = L.Next();
                    if (t.Kind == AuToken.EKind.CloseAngle)
                        break;
                    L.Unget(t);

                    object key = Load(L, keyt);

                    t = L.Next();
                    // A token other than '=' after a key ends the loop. That token is consumed and
                    // the entries read so far are returned.
                    if (t.Kind != AuToken.EKind.Equals)
                        break;

                    object val = Load(L, valt);

                    // A duplicate key keeps the last value.
                    d[key] = val;
                }
                L.Fields.Pop();
                return d;

            default:
                Except.Incomplete("Can't load AuType.Kind {0}", au.Kind);
                return null;
        }
    }


    /// <summary>
    /// Columns matching these flags are skipped when a test file is written.
    /// </summary>
    const ECol IgnoreField = ECol.UID | ECol.ID | ECol.FK | ECol.SetOnCreate | ECol.SetOnUpdate | ECol.RowVersion;

    static bool IsSkippedForTesting(AuField field)
    => field.Column.HasFlags(IgnoreField);

    /// <summary>
    /// Writes a "(TypeName)" prefix only when the runtime type differs from the nominal type, and
    /// records its namespace. A non-generic, non-nested Foo.Bar.Baz is written as "(Baz)". Nested
    /// names containing '+' keep the full name. Generic names use NiceName with a leading default
    /// namespace stripped. Returns true when a prefix was written.
    /// </summary>
    static bool WriteObjType(object obj, AuSaveState S, Type nominalType)
    {
        var t = obj.GetType();
        if (t != nominalType)
        {
            S.Namespaces.Add(t.Namespace);
            var fullname = t.FullName;
            if (t.IsGenericType)
            {
                fullname = XLator.NiceName(t);
                foreach (var ns in PX.DefaultNamespaces)
                {
                    if (fullname.StartsWith(ns))
                    {
                        // The extra 1 also drops the dot after the namespace.
                        fullname = fullname.Substring(ns.Length + 1);
                        break;
                    }
                }
            }
            else if (!fullname.Contains('+'))
                fullname = t.Name;

            S.Write("({0})", fullname);
            return true;
        }
        return false;
    }
}
