using System.Collections;
using System.Globalization;
using Dradetor.Internal;

namespace Dradetor;

/// <summary>
/// The writing half of the curl text format (AuCurlSupport.cs reads it).
/// </summary>
public static partial class AuCurl
{
    /// <summary>
    /// Writes obj as a value of the nominal type (null for any). A class or struct is written as
    /// "{ key: value ... }", with a "(Type)" tag when its type differs from the nominal one; field
    /// names only what the caller asked to write of one field (unused here).
    /// </summary>
    public static void Save(object obj, AuSaveState S, Type nominalType, AuField field = null)
    {
        if (obj == null)
        {
            S.Write("\"\"");
            S.Write(" ");
            return;
        }
        var au = AuType.Get(obj.GetType());
        switch (au.Kind)
        {
            case ETypeKind.Class:
            case ETypeKind.Struct:
                WriteObjType(obj, S, nominalType);
                S.Indent("{{");
                var fields = S.SerializableFields?.Where(f => f.Owner == au || au.AllFields.Contains(f)) ?? au.AllFields;
                foreach (var af in fields)
                {
                    if (af.IsMissing)
                        continue;
                    if (S.IsTestFile && IsSkippedForTesting(af))
                        continue;
                    switch (af.CurlTactic)
                    {
                        case ECurlTactic.Skip:
                        case ECurlTactic.Uplink:
                        case ECurlTactic.WriteOnly:
                        case ECurlTactic.Undef:
                            continue;
                    }
                    object val;
                    try
                    {
                        val = af.CurlTactic switch
                        {
                            ECurlTactic.ByName => GetRef(obj, af, "Name"),
                            ECurlTactic.ById => GetRef(obj, af, "Id") ?? GetRef(obj, af, "UID"),
                            ECurlTactic.ByUid => GetRef(obj, af, "UID") ?? GetRef(obj, af, "Id"),
                            ECurlTactic.ByGuid => GetRef(obj, af, "Guid"),
                            _ => af.GetValue(obj),
                        };
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    if (val == null)
                        continue;
                    if (af.CurlTactic == ECurlTactic.SkipIfZero && IsZero(val))
                        continue;
                    // Values equal to the field's default are left out; loading sets the default first.
                    if (af.Default != null && PX.Equal(val, af.Default))
                        continue;
                    S.Write((af.AltName ?? af.Name) + ": ");
                    switch (af.CurlTactic)
                    {
                        case ECurlTactic.ByName:
                        case ECurlTactic.ById:
                        case ECurlTactic.ByUid:
                        case ECurlTactic.ByGuid:
                            S.WriteQ(Convert.ToString(val, CultureInfo.InvariantCulture));
                            S.CBreak();
                            break;
                        default:
                            Save(val, S, af.MType);
                            S.CBreak();
                            break;
                    }
                }
                S.Outdent("}}");
                break;

            case ETypeKind.Primitive:
            case ETypeKind.Nullable:
            case ETypeKind.Enum:
                S.WriteQ(obj is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : obj.ToString());
                S.Write(" ");
                break;

            case ETypeKind.List:
                S.Write("[ ");
                var elemType = au.ElemType[0].Type;
                foreach (var o in (IEnumerable)obj)
                    Save(o, S, elemType);
                S.Write("]");
                break;

            case ETypeKind.ByteArray:
                S.Write("#" + Convert.ToBase64String(((byte[])obj).Compressed()));
                S.Write(" ");
                break;

            case ETypeKind.Dict:
                S.Write("< ");
                var keyType = au.ElemType[0].Type;
                var valType = au.ElemType[1].Type;
                foreach (DictionaryEntry kv in (IDictionary)obj)
                {
                    Save(kv.Key, S, keyType);
                    S.Write("= ");
                    Save(kv.Value, S, valType);
                }
                S.Write(">");
                break;

            default:
                Except.Incomplete("Can't save AuType.Kind {0}", au.Kind);
                break;
        }
    }

    /// <summary>
    /// The "&lt;Field&gt;Name/Id/Guid" property a reference field is written by.
    /// </summary>
    static object GetRef(object obj, AuField af, string suffix)
        => af.Owner.Type.GetProperty((af.AltName ?? af.Name) + suffix, AuField.BindFlags)?.GetValue(obj);

    static bool IsZero(object val)
        => val is IConvertible c && !(val is string) && c.ToDouble(CultureInfo.InvariantCulture) == 0;
}
