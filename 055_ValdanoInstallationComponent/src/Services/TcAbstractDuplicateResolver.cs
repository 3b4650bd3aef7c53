/*
 * Merges sibling XML elements that share an identifier, then works down the tree. Within each
 * parent, direct children are grouped by the subclass's identifier, compared case-insensitively.
 * The first element of each group takes over the attributes and child nodes of the rest, and the
 * rest are removed. Children are resolved only after their parent's merge, so nodes gathered from
 * several duplicates are deduplicated together. Subclasses supply the identifiers, the paths used
 * in error text, and attribute overrides applied after each merge step and, per element, after its
 * subtree is done.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Valdano.Installation.Interfaces.Exceptions;
using Valdano.Installation.Interfaces.XmlHelpers;
using Valdano.Installation.Log;

namespace Valdano.Installation.Component.Services
{
    /// <summary>
    /// Resolves dublicated XElements
    /// </summary>
    internal abstract class TcAbstractDuplicateResolver
    {
        protected TcAbstractDuplicateResolver(TiLogger logger)
        {
            Logger = logger;
        }

        protected TiLogger Logger { get; }

        protected abstract IDictionary<string, string> GetAttributeOverrides(XElement element,
            IEnumerable<XElement> allDuplicates);

        protected abstract IDictionary<string, string> GetLateAttributeOverrides(XElement element);
        protected abstract string GetIdentifier(XElement element);
        protected abstract string GetPath(XElement element);

        /// <summary>
        /// Resolves duplicate XElements
        /// </summary>
        public virtual void ResolveDuplicates(XElement parent)
        {
            // Materialized up front so that removing duplicates below cannot disturb the grouping;
            // ids "a" and "A" fall in one group.
            var duplicateGroups = parent.Elements().GroupBy(GetIdentifier, StringComparer.OrdinalIgnoreCase).ToList();
            foreach (var group in duplicateGroups)
            {
                var dups = group.ToList();
                var first = dups.First();
                var rest = dups.Skip(1).ToList();

                if (rest.Any())
                {
                    // Only elements with the same element name can be merged; a same-id element
                    // with another name stops the whole resolution.
                    if (rest.Any(e => e.Name != first.Name))
                    {
                        var path = GetPath(first);
                        throw new TcConfigurationError("Item " + path + " has a duplicate of a different type.");
                    }

                    // User can override behavior when resolving duplicates by implementing either
                    // GetAttributeOverrides for specific attributes or GetLateAttributeOverrides for all attributes
                    var specificAttributeOverrides = GetAttributeOverrides(first, dups);

                    foreach (var dup in rest)
                    {
                        // Attributes are copied in list order, so for duplicates with V=1, V=2 and
                        // V=3 the survivor ends with V=3; the specific overrides are reapplied
                        // after each step.
                        TransferAttributes(dup, first, specificAttributeOverrides);

                        // The duplicate's nodes are appended after the survivor's own, and only
                        // then is the duplicate detached from the parent.
                        first.Add(dup.Nodes());
                        dup.Remove();
                    }
                }
            }

            // Resolve duplicates of all child nodes
            foreach (var child in parent.Elements().ToList())
                ResolveDuplicates(child);

            // Items disabled by a "False" condition will have their Id attribute removed.
            foreach (var overriddenId in parent.Elements()
                .Where(e => e.Attribute("Id") != null && string.Equals(e.Attribute("Condition").AsString(), "False", StringComparison.OrdinalIgnoreCase)))
                overriddenId.SetAttributeValue("Id", null);

            // User can override behavior when resolving duplicates by implementing either
            // GetAttributeOverrides for specific attributes or GetLateAttributeOverrides for all attributes
            var lateAttributeOverrides = GetLateAttributeOverrides(parent);
            // This runs after all descendants are finished, so a child's late overrides are set
            // before its parent's.
            OverrideAttributes(parent, lateAttributeOverrides);
        }

        private static void TransferAttributes(
            XElement from, XElement to,
            IDictionary<string, string> attributeOverrides)
        {
            foreach (var fromAttribute in from.Attributes())
            {
                var fromAttributeName = fromAttribute.Name;
                var fromAttributeValue = fromAttribute.AsString();
                to.SetAttributeValue(fromAttributeName, fromAttributeValue);
            }
            OverrideAttributes(to, attributeOverrides);
        }

        /// <summary>
        /// Every entry is written as given; XLinq removes an attribute whose value is null.
        /// </summary>
        private static void OverrideAttributes(XElement target, IDictionary<string, string> attributeOverrides)
        {
            foreach (var attributeEntry in attributeOverrides)
            {
                var attributeName = attributeEntry.Key;
                var attributeValue = attributeEntry.Value;

                target.SetAttributeValue(attributeName, attributeValue);
            }
        }
    }
}
