/*
 * Holds the JSON key names of the selector file and the accepted hash method spellings, which
 * TcLstSelectorReader reads. JSON_NAME and JSON_COLUMN_NAME share the key "name" but apply at
 * different levels: on a table entry it holds a regex, and on a column entry it holds an output
 * label.
 */
namespace Valdano.DradaRio.Cut.Iris.Selector.Persistency
{
    internal static class TnConstants
    {
        public static readonly string JSON_TABLES = "tables";

        public static readonly string JSON_NAME = "name";

        public static readonly string JSON_COLUMNS = "columns";

        public static readonly string JSON_COLUMN_ID = "id";

        public static readonly string JSON_COLUMN_NAME = "name";

        public static readonly string JSON_HASH_METHOD = "hashMethod";

        public static readonly string HASH_METHOD_PLAIN = "PLAIN";

        public static readonly string HASH_METHOD_MD5 = "MD5";

        public static readonly string HASH_METHOD_SHA512 = "SHA512";
    }
}
