/*
 * Supplies the registry-tree specifics for duplicate resolution: Value elements are leaves, and
 * Root and Key elements are branches. Identifiers carry a kind prefix so a key and a value with
 * the same text stay distinct, and the override rules match the file resolver: Installed for
 * leaves, Created for branches, and a late Condition for branches taken from descendants.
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
   class TcRegistryDuplicateResolver : TcAbstractDuplicateResolver, TiRegistryDuplicateResolver
   {
      public TcRegistryDuplicateResolver(TiLogger logger) : base(logger)
      {
      }
      #region leaf/node definitions

      static readonly string[] leafNodes =
      {
         "Value",
      };

      static readonly string[] branchNodes =
      {
         "Root",
         "Key"
      };

      #endregion

      protected override string GetIdentifier(XElement element)
      {
         if (string.Equals(element.Name.LocalName, "Root", StringComparison.Ordinal))
         {
            // A Root is named by hive and view through the registry helpers, joined with a
            // backslash; Hive is read with RequiredAttribute, View with plain Attribute.
            return element.RequiredAttribute("Hive").AsRegistryHive()
               + "\\"
               + element.Attribute("View").AsRegistryView();
         }

         if (string.Equals(element.Name.LocalName, "Key", StringComparison.Ordinal))
         {
            // E.g. a Key with Path Software\Tool gives Key:Software\Tool, while a Value named Tool
            // gives Value:Tool.
            return "Key:" + element.Attribute("Path").AsString();
         }

         return "Value:" + element.Attribute("Name").AsString();
      }

      protected override string GetPath(XElement element)
      {
         // Only ancestors named Directory contribute, nearest first, each through GetIdentifier;
         // the path then ends with this element's Name attribute, so with none of them a Value
         // named Tool gives \Tool.
         var parentsList = element.Ancestors("Directory").Select(GetIdentifier);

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

         // Elements of other kinds are logged and get no overrides.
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

         // Reached only when the branch's own Condition is not true; all descendants, Keys and
         // Values at any depth, are then checked.
         var allComponents = element.Descendants().ToList();

         if (allComponents.All(e=>e.Attribute("Condition")==null))
         {
            return new Dictionary<string, string>();
         }

         // ReSharper disable once SimplifyLinqExpression
         var andFlag = allComponents
            .Aggregate(false, (a, b) => a || b.Attribute("Condition").AsBoolean());

         // Logical or over descendants: one True among them is enough to give the branch "True".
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
         // Created is True when any duplicate has it; otherwise the override value is null, not
         // False.
         return new Dictionary<string, string> { { "Created", created ? "True" : null } };
      }

      static IDictionary<string, string> GetLeafNodeAttributeOverrides(IEnumerable<XElement> allDuplicates)
      {
         // this will return true if any of the components was installed.
         var installed = allDuplicates.Aggregate(false, (a, b) => a || b.Attribute("Installed").AsBoolean(false));
         // Installed is True when any duplicate has it; otherwise the value is null.
         return new Dictionary<string, string> { { "Installed", installed ? "True" : null } };
      }

      #endregion
   }
}
