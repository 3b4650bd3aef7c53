using System.Collections.Generic;
using Dradetor.Internal;

namespace Dradetor;

public class AuCompositeColumn : AuColumn
{
    public List<AuColumn> Columns = new();

    private AuCompositeColumn() : base() { }

    internal AuCompositeColumn(AuField field, ColumnAttribute att) : base(field, null, att)
    {
        // Key membership is expressed by the table constraint over the member columns, not by the
        // composite column itself.
        Flags &= ~ECol.PK; //remove PK since they are added as columns within the table constraint
        if (Flags == ECol.Default)
            Flags = null;
    }
}
