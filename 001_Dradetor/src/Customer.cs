/*
 * Keeps the customer list in a ConfigDb store; while nothing is stored, All falls back to three
 * generated entries, "Customer A", "Customer B" and "Customer C". Add first copies those generated
 * entries into the store, so they are saved along with the new name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dradetor {
  public class Customer {
    public Guid   UID;
    public string Name, Email, Phone, Mobile, Comments, Address, WebPage;
    public byte[] Picture;

    public bool IsDefault => Name.EqualsIC( XLator.XL( EChoice.Blank) );
    public static Customer Default = new Customer {Name = XLator.XL( EChoice.Blank) };

    static readonly ConfigDb<CustomerDB> Cfg = new ConfigDb<CustomerDB>( EFactoryData.Customers );

    public static IEnumerable<Customer> All => Cfg.DB.All ?? FetchDemo();

    private static string[] sDemoCustomers = {"A", "B", "C"};

    public  static void Add( string name )
    {
      if( Cfg.DB.All == null )
        Cfg.DB.All = FetchDemo().ToList();
      // A blank name, or one that Get already finds by EqualsIC, returns without a save.
      if( name.IsBlank() || !Get(name).IsNull() ) return;
      Cfg.DB.All.Add( new Customer {Name = name} );
      SaveAll();
    }

    public static Customer Get( string name ) =>
      All.FirstOrDefault( x => x.Name.EqualsIC( name ) );

    public static void SaveAll() => Cfg.Save();

    public static void ClearAll()
    {
      if( Cfg.DB.All.IsBlank() )
        return;
      Cfg.DB.All.Clear();
      // Setting the list to null after clearing makes All fall back to the generated entries
      // again.
      Cfg.DB.All = null;
      SaveAll();
    }

    private static IEnumerable<Customer> FetchDemo() =>
      sDemoCustomers.Select( x => new Customer {Name = "Customer " + x} );
  }
}
