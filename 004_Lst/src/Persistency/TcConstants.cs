/*
 * Holds the literal markers of a line-based text format: section begin and end prefixes, separator
 * characters, the identifiers of data, column description and count records, the field positions
 * inside those records, and the header tokens that select the metric or inch measuring system.
 */
namespace Lst.Persistency
{
    internal static class TcConstants
    {
        internal static class TcTable
        {
            public const string BEGIN_PREFIX = "BEGIN_";
            public const string END_PREFIX = "ENDE_";

            public static char LINE_CONNECTOR = '*';
            public static char FIELD_CONNECTOR = '-';
            public static char STRING_SEPARATOR = '\'';
            public static char FIELD_SEPARATOR = ',';

            internal static class TcData
            {
                public const string ID = "DA";
                public static int ID_INDEX = 0;

                public const string BEGIN_ATTACHMENT = "START_TEXT";
                public const string END_ATTACHMENT = "STOP_TEXT";
            }

            internal static class TcColumnDescription
            {
                /// <summary>
                /// A column description record has 11 fields; index 0 holds the record identifier,
                /// index 3 the column ID, 7 the name, 9 the unit and 10 the value-type code.
                /// </summary>
                public const int FIELD_COUNT = 11;

                public const string ID = "MM";
                public const int ID_INDEX = 0;

                public const int COLUMN_ID_INDEX = 3;

                public const int NAME_INDEX = 7;
                public const int UNIT_INDEX = 9;
                public const int VALUE_TYPE_INDEX = 10;
                public const string TEXT_VALUE_TYPE = "T";
                public const string NUMBER_VALUE_TYPE = "Z";
            }

            internal static class TcCount
            {
                /// <summary>
                /// A count record has three fields: its identifier, the ID of its target, and the
                /// count.
                /// </summary>
                public const int FIELDS_COUNT = 3;

                public const string ID = "ZA";
                public const int ID_INDEX = 0;
                public const int TARGET_ID_INDEX = 1;
                public const int COUNT_INDEX = 2;
            }
        }

        internal static class TcHeader
        {
            public const string METRIC_MEASURE = "SET_METRIC";
            public const string IMPERIAL_MEASURE = "SET_INCH";
        }

        public const string BEGIN_DOCUMENT = "BD";
        public const string END_DOCUMENT = "ED";

        public const char COMMENT = 'C';
    }
}
