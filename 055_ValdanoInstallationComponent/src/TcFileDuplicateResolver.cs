/*
 * Supplies the file-tree specifics for duplicate resolution: File and Shortcut elements are
 * leaves, Directory elements are branches, an element is identified by its Name attribute and its
 * path is built from enclosing Directory names. For duplicates, leaves get Installed and branches
 * get Created set to True when any duplicate carries it, and a branch whose own Condition is not
 * true may later take its Condition from its descendants.
 */
namespace Valdano.Installation.Component
{
   using System;
   using System.Collections.Generic;
   using System.Globalization;
   using System.Linq;
   using System.Xml.Linq;

   using Valdano.Annotations.Code;
   using Valdano.Installation.Component.Interface;
   using Valdano.Installation.Component.Services;
   using Valdano.Installation.Interfaces.XmlHelpers;
   using Valdano.Installation.Log;

   [UsedImplicitly(ImplicitUseTargetFlags.WithInheritors)]
   class TcFileDuplicateResolver : TcAbstractDuplicateResolver, TiFileDuplicateResolver
   {
      public TcFileDuplicateResolver(TiLogger logger) : base(logger)
      {
      }
      #region leaf/node definitions

      static readonly string[] leafNodes =
      {
         "File", "Shortcut"
      };

      static readonly string[] branchNodes =
      {
         "Directory", 
      };

      #endregion

      protected override string GetIdentifier(XElement element)
      {
         return element.Attribute("Name").AsString();
      }

      protected override string GetPath(XElement element)
      {
         // Ancestors come nearest first and TakeWhile stops at the first non-Directory one; e.g. a
         // File named a.txt in Directory bin in Directory app in another element yields bin, app.
         var parentsList = element
            .Ancestors()
            .TakeWhile(IsBranchNode)            
            .Select(GetIdentifier);

         // Reversed to root-first with each name prefixed by a backslash: app, bin become
         // \app\bin, and the return adds \a.txt to give \app\bin\a.txt; with no Directory
         // ancestors the result is just \a.txt.
         var fullpath = parentsList.Reverse().Aggregate(string.Empty, (a, b) => a + @"\" + b);

         return fullpath + @"\" + element.Attribute("Name").AsString();
      }

      protected override IDictionary<string, string> GetAttributeOverrides(
         XElement element, IEnumerable<XElement> allDuplicates)
      {
         if (IsLeafNode(element))
         {
            return GetLeafNodeAttributeOverrides(allDuplicates);
         }

         if (IsBranchNode(element))
         {
            return GetBranchNodeAttributeOverrides(allDuplicates);
         }

         // Elements of any other kind get no overrides, only a warning.
         Logger.Warn(@"ResolveDuplicates(): I don't know what to do with a ""{0}"".", element.Name.LocalName);

         return new Dictionary<string, string>();
      }

      protected override IDictionary<string, string> GetLateAttributeOverrides(XElement element)
      {
         if (!IsBranchNode(element))
         {
            return new Dictionary<string, string>();
         }

         // if the attribute Condition is set to true -> we don't care about how the child nodes transform it.
         if (element.Attribute("Condition").AsBoolean())
         {
            return new Dictionary<string, string>();
         }

         var allComponents = element.Descendants().ToList();

         // When no descendant carries a Condition the branch keeps its own.
         if (allComponents.All(e=>e.Attribute("Condition")==null))
         {
            return new Dictionary<string, string>();
         }

         // ReSharper disable once SimplifyLinqExpression
         var andFlag = allComponents
            .Aggregate(false, (a, b) => a || b.Attribute("Condition").AsBoolean());

         // The aggregate is a logical or over all descendants: conditions False and True give
         // "True", so one true child is enough.
         return new Dictionary<string, string> { { "Condition", andFlag.ToString(CultureInfo.InvariantCulture) } };
      }

      #region node type checks         

      static bool IsLeafNode(XElement element)
      {
         return leafNodes.Contains(element.Name.LocalName, StringComparer.Ordinal);
      }

      static bool IsBranchNode(XElement element)
      {
         return branchNodes.Contains(element.Name.LocalName, StringComparer.Ordinal);
      }

      #endregion
      #region Attribute Overriders

      static IDictionary<string, string> GetBranchNodeAttributeOverrides(IEnumerable<XElement> allDuplicates)
      {
         bool created = allDuplicates.ToList().Aggregate(false, (a, b) => a || b.Attribute("Created").AsBoolean(false));
         // Leaves the value null rather than False when no duplicate has Created true.
         return new Dictionary<string, string> { { "Created", created ? "True" : null } };
      }

      static IDictionary<string, string> GetLeafNodeAttributeOverrides(IEnumerable<XElement> allDuplicates)
      {
         // this will return true if any of the components was installed.
         var installed = allDuplicates.Aggregate(false, (a, b) => a || b.Attribute("Installed").AsBoolean(false));
         return new Dictionary<string, string> { { "Installed", installed ? "True" : null } };
      }
      
      #endregion     
   }
}
