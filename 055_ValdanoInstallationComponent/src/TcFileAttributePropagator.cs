/*
 * Merges attributes into a file entry element: names in the local list make IsLocalAttribute true,
 * SetDefaults gives an element without Condition the value True, and SetAttribute joins an
 * incoming Condition to the target's by logical and while adding any other attribute only when the
 * target lacks it.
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
   class TcFileAttributePropagator : TcAbstractAttributePropagator, TiFileAttributePropagator
   {
      private static readonly string[] localAttributes =
      {
         "Id", "Name", "OriginalCondition", "Created", "Installed", "Cost"
      };

      protected override bool IsLocalAttribute(XAttribute a)
      {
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
         // Condition is matched ignoring case; e.g. a target Condition of True and an incoming
         // False give False, and True with True stays True.
         if (string.Equals(attribute.Name.LocalName, "Condition", StringComparison.OrdinalIgnoreCase))
         {
            // if the "Condition" column was included in the file entry we need to join
            //  the two conditions together.

            // the condition in the attribute
            var attributeCondition = attribute.AsBoolean();

            var existingCondition = target.Attribute("Condition").AsBoolean(true);

            target.SetAttributeValue(
               "Condition", (existingCondition && attributeCondition).ToString(CultureInfo.InvariantCulture));
         }
         else if (target.Attribute(attribute.Name) == null)
         {
            // An attribute already on the target keeps its value; the incoming one is dropped.
            target.Add(attribute);
         }
      }
   }
}
