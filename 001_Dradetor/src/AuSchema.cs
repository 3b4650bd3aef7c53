/*
 * Holds a version pair and a filtered snapshot of the registered AuTypes, so the schema can be
 * stored through the curl loader and used to write SQL tables. The constructor removes the
 * metadata types themselves, interfaces, reflection types and kinds that carry no storable data.
 * After loading, the PostLoad method relinks each table's columns to their fields.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Xml.Linq;
using System.Reflection;
using Dradetor.Internal;

namespace Dradetor
{
    public class AuSchema
    {
        int Version;
        string DradetorVersion;

        int TypeCount;
        List<AuType> Types;
        AuSchema() { /*for curl*/ }

        public AuSchema(int version, string praxversion)
        {
            Version = version;
            DradetorVersion = praxversion;

            {
                // A copy of the list, so the removals below do not touch the registry.
                Types = AuType.All.ToList();
                Types.Remove(AuType.Get(typeof(AuType)));
                Types.Remove(AuType.Get(typeof(AuField)));
                Types.Remove(AuType.Get(typeof(AuSchema)));
                Types.Remove(AuType.Get(typeof(AuTable)));
                Types.Remove(AuType.Get(typeof(AuTableRef)));
                Types.Remove(AuType.Get(typeof(AuColumn)));
                Types.Remove(AuType.Get(typeof(AuCompositeColumn)));
                Types.Remove(AuType.Get(typeof(object)));

                // Runs backwards so that RemoveAt does not shift entries that have not been
                // visited yet.
                for (int i = Types.Count - 1; i >= 0; i--)
                {
                    var t = Types[i].Type;
                    if (t == typeof(AuType) || t == typeof(AuField) || t == typeof(AuSchema) || t.IsInterface)
                        Types.RemoveAt(i);
                    else if (t.FullName == "System.Type" || t.FullName == "System.Reflection.FieldInfo")
                        Types.RemoveAt(i);
                    else switch(Types[i].Kind)
                    {
                        // These kinds describe delegates, pointers, types or unknowns rather than
                        // stored data.
                        case ETypeKind.Func:
                        case ETypeKind.Interface:
                        case ETypeKind.IntPtr:
                        case ETypeKind.Type:
                        case ETypeKind.Unknown:
                        case ETypeKind.Void:
                            Types.RemoveAt(i);
                            break;
                    }
                }

                TypeCount = Types.Count;
                Types = Types.ToList();
            }
        }

        public void GenerateSQLTables(string file)
        {
            DBHelper.WriteSchema(Types, file);
        }

        [PostLoad]
        void SetupColumnFields()
        {
            // Only non-null tables are processed. Each column's Field is re-set by name, which
            // also points each field back at its column.
            Types.Select(x => x.Table).NonNull().ForEach(t => t.SetupColumnFields());
        }
    }
}
