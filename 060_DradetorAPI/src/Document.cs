using System;

namespace Dradetor.API
{
   /// <summary>The base class of all document wrappers </summary>
   public class Document : IEquatable<Document>
   {
      protected Dradetor.Document   D;

		/// <summary>Internal constructor.</summary>
		internal Document(Dradetor.Document doc)
		{
         D = doc;
      }

      /// <summary>The Flux ID</summary>
      public Id   ID => D==null ? Id.Nil : D.ID;

      /// <summary>The Flux Name</summary>
      public string Name => D.Name;

      /// <summary>Equals()</summary>
      public bool Equals (Document other)
		{
			if (other == null)
				return false;

			return ID == other.ID;
		}

      /// <summary>GetHashCode()</summary>
      public override int GetHashCode()
      {
         return ID.GetHashCode ();
      }

      /// <summary>Equals()</summary>
      public override bool Equals (object obj)
      {
	      return Equals (obj as Document);
      }

      /// <summary>Saves to the data base.</summary>
      public virtual void Save()
      {
         DB.Save (D);
      }
   }
}
