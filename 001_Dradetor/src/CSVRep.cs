/*
 * Writes a CSV report of the objects an ICSVSource returns for the given fields. It writes one
 * header row first, then one row per object, optionally grouped by the field whose translated name
 * equals groupby. Each value goes through a converter chosen by the field's semantics, by the
 * semantics implied by its FName, or by the value's runtime type. Extended fields can take several
 * columns. The CSVEXtenstions helpers give header text and conversion, and they list an AuTable's
 * printable columns minus a skip set.
 */
namespace Dradetor;


public class CSVRep {
  readonly ICSVSource mDataSrc;

  public CSVRep(ICSVSource data) => mDataSrc = data;

  public void Export(string file, IEnumerable<IField> fields, string groupby) {
    var objects = mDataSrc.GetObjects(fields);
    var lines = new List<string>();
    var items = new List<object>();

    var arr = fields.ToArray();
    // Extended flags are computed once, so the header loop and the data loop agree on which fields
    // take several columns.
    var lna = arr.Select(x => mDataSrc.IsExtended(x)).ToArray();

    //header row
    for(var i = 0; i < arr.Length; i++) {
      var fld = arr[i];

      if(lna[i])
        items.AddRange(mDataSrc.GetHeaders(fld));
      else
        items.Add(fld.GetHeader());
    }
    lines.Add(items.ToCSV());

    //data rows
    var gfld = arr.Where(x => XLator.XL(x.FName) == groupby).FirstOrDefault();
    foreach(var yy in objects.GroupBy(x => gfld == null ? null : ConvertsWholeRow(gfld) ? gfld.Convert(x) : gfld.Convert(DataUtil.Get(x, gfld.Name))).ToList()) {

      //group header if required
      if(!gfld.IsNull()) {
        // The group header row holds the grouping field's header, the converted group key and the
        // number of objects in the group.
        lines.Add(new[] { gfld.GetHeader(), yy.Key, yy.Count() }.ToCSV());
      }

      foreach(var x in yy) {
        items.Clear();

        for(var i = 0; i < arr.Length; i++) {
          var fld = arr[i];
          // Tooling-status and error-code fields convert the whole object rather than the single
          // property read by name.
          var val = ConvertsWholeRow(fld) ? fld.Convert(x) : fld.Convert(DataUtil.Get(x, fld.Name));

          if(!lna[i])
            items.Add(val?.ToString() ?? string.Empty);

          else if(val != null)
            items.AddRange(((System.Collections.IEnumerable)val).Cast<object>());

        }

        lines.Add(items.ToCSV());
      }

      //space out each group
      if(!gfld.IsNull()) {
        lines.Add(string.Empty);
      }
    }

    // Every line is written at once as UTF-8, and then the user is told the saved path.
    File.WriteAllLines(file, lines, System.Text.Encoding.UTF8);
    BA.Out(EOut.Prompt, XLator.XL(Str.FileSavedAt, file));
  }

  internal static bool ConvertsWholeRow(IField field) => field.Semantics is (ESemantics.ToolingStatus or ESemantics.ErrorCode);
}

public static class CSVEXtenstions {
  public static object Convert(this IField field, object value, Type target = null, object parameter = null) {
    // Converters are tried in order: by the field's semantics, then by semantics derived from
    // FName, then by value type (bool to YesNo, S to State, E to Error); with none found the value
    // is returned unchanged.
    var c = Hub.GetConverter(field.Semantics);

    if(c == null) {
      var s = EnumExtensions.Semantic(field.FName);
      if(s != ESemantics.None) c = Hub.GetConverter(s);

      if(c == null) {
        c = value switch {
          bool => Hub.GetConverter(ESemantics.YesNo),
          S => Hub.GetConverter(ESemantics.State),
          E => Hub.GetConverter(ESemantics.Error),
          null => (System.Windows.Data.IValueConverter)null,
          _ => (System.Windows.Data.IValueConverter)null
        };
      }
    }
    return c == null ? value : c.Convert(value, target, parameter, BA.InvariantCulture);
  }

  public static string GetHeader(this IField field) {
    var s = XLator.XL(field.FName);
    var u = GetUnitLegend(field.Semantics);

    // For example, a Length field in imperial units gets a header like "<name> (in)"; semantics
    // with no legend keep the plain translated name.
    if(!u.IsBlank())
      s = $"{s} ({u})";

    return s;
  }

  static string GetUnitLegend(ESemantics semantics) {
    // Legends follow the global unit setting, and any setting other than Imperial gives metric
    // units.
    var sys = PX.Env.Unit == EUnit.Imperial;

    string u = semantics switch {
      ESemantics.Angle or
      ESemantics.Degree => "°",
      ESemantics.Percentage => "%",
      ESemantics.Length or
      ESemantics.Position => sys ? "in" : "mm",
      ESemantics.Speed => sys ? "in/s" : "mm/s",
      ESemantics.Area => sys ? "sq ft" : "sq m",
      ESemantics.Duration => "sec",
      ESemantics.LinearForce => "kN/m",
      ESemantics.Weight => sys ? "lb" : "kg",
      ESemantics.FlatSize or
      ESemantics.ModelSize => sys ? "in" : "mm",
      ESemantics.Points => sys ? "in" : "mm",
      _ => string.Empty
    };

    return u;
  }

  /// <summary>
  /// Entries are compared case-insensitively against a column's Name, its FullName, or the
  /// table-qualified name.
  /// </summary>
  static readonly HashSet<string> sSkipFields = new(StringComparer.OrdinalIgnoreCase) {
    "ID", "Bytes", "RevisionID", "ToolingStatus", "JobItems.CheckedOut",
    "JobItems.StateID", "JobItems.ErrorCode", "Layouts.SheetKind",
    "JobItems.QtyDone", "Jobs.ErrorCode"
  };

  /// <summary>
  /// Gets a list of all printable columns for an AuTable[T]
  /// The list excludes columns that match a 'blacklist' e.g. ID, RevisionID, etc.
  /// </summary>
  public static IEnumerable<AuColumn> GetAllPrintableColumns(this Type t) => GetAllPrintableColumns(AuType.Get(t));
  public static IEnumerable<AuColumn> GetAllPrintableColumns(this AuType aut) => GetAllPrintableColumns(aut.Table);
  /// <summary>
  /// A column is printable when it has an FName and neither its Name nor its FullName is skipped; a
  /// column from a table of another profile is also dropped when "table.column" is skipped.
  /// </summary>
  public static IEnumerable<AuColumn> GetAllPrintableColumns(this AuTable table) =>
    table.AllColumns.Where(col =>
        !col.FName.IsNull() && !sSkipFields.Contains(col.Name) && !sSkipFields.Contains(col.FullName)
        && (table.Profile == col.Table.Profile || !sSkipFields.Contains(table.Name + "." + col.Name)));
}
