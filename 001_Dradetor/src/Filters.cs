/*
 * Keeps saved filter view sets in a config store, grouped first by view name and then by set name,
 * with both lookups ignoring case. Get creates the outer map, and the inner map for a view that
 * has none, on first use, so callers can add entries directly to the result. SaveAll checks
 * permissions for filter data before writing the store.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Mail;
using System.Windows;
using System.Windows.Controls;

namespace Dradetor
{
    //-----------------------------------------------------------------------------------

    public class Filters
    {
        private class Db
        {
            public Dictionary<string, Dictionary<string, ViewSet>> All;
            public int					Schema = 1;
            public int					Revision = 1;
        }

		private static readonly ConfigDb<Db>	Cfg = new ConfigDb<Db>(EFactoryData.Filters, true);

		public static Dictionary<string, ViewSet> Get(string viewname)
        {
            var d = Cfg.DB.All ??= new Dictionary<string, Dictionary<string, ViewSet>>(StringComparer.OrdinalIgnoreCase );
            if (!d.TryGetValue(viewname, out var fns))
            {
                fns = d[viewname] = new Dictionary<string, ViewSet>(StringComparer.OrdinalIgnoreCase);
            }
            return fns;
        }

        public static void SaveAll()
        {
            Vault.AssertPermissions(EFactoryData.Filters);
            Cfg.Save();
        }
    }
	//-----------------------------------------------------------------------------------
}
