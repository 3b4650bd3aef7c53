/*
 * Merges attributes into a registry entry element as the file propagator does, with Hive, Path and
 * View among the local names: SetDefaults supplies Condition True when absent, an incoming
 * Condition is joined to the target's by logical and, and any other attribute is copied only if
 * the target has none of that name.
 */
namespace Valdano.Installation.Component
{
   using System;
   using System.Globalization;
   using System.Linq;
   using System.Xml.Linq;

   using Valdano.Annotations.Code;
   using Valdano.Installation.Component.Interface;
   using Valdano.Installation.Component.Services;
   using Valdano.Installation.Interfaces.XmlHelpers;



   [UsedImplicitly]
   class TcRegistryAttributePropagator : TcAbstractAttributePropagator, TiRegistryAttributePropagator
   {
      private static readonly string[] localAttributes =
      {
         "Id", "Name", "Hive", "Path", "View", "OriginalCondition", "Cost"
      };

      protected override bool IsLocalAttribute(XAttribute a)
      {
         // Local names are compared ordinally, so case must match exactly.
         return localAttributes.Contains(a.Name.LocalName, StringComparer.Ordinal);
      }

      protected override void SetDefaults(XElement element)
      {
         if (element.Attribute("Condition") == null)
         {
            element.SetAttributeValue("Condition", "True");
         }
      }

      protected override void SetAttribute(XAttribute attribute, XElement target)
      {
         // Name compared ignoring case; e.g. an existing True and an incoming False store "False",
         // since both must be true.
         if (String.Equals(attribute.Name.LocalName, "Condition", StringComparison.OrdinalIgnoreCase))
         {
            // if the "Condition" column was included in the registry entry we need to join
            //  the two conditions together.

            // the condition in the attribute
            var attributeCondition = attribute.AsBoolean();

            var existingCondition = target.Attribute("Condition").AsBoolean(true);

            target.SetAttributeValue(
               "Condition", (existingCondition && attributeCondition).ToString(CultureInfo.InvariantCulture));
         }
         else if (target.Attribute(attribute.Name) == null)
         {
            // Existing attributes win; the incoming value is not applied over them.
            target.Add(attribute);
         }
      }
   }
}
