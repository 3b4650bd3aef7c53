/*
 * Reads a value from an XML file during preparation and stores it in a named property. Prepare
 * loads Source, evaluates the XPath from Path and converts the result. Scalar XPath results are
 * stored as they are, while node sets become the concatenated text of their attributes and
 * elements.
 */
using System.Collections;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using Valdano.Installation.Component.Interface;
using Valdano.Installation.Component.Interface.Actions;
using Valdano.Installation.Component.Interface.Services;
using Valdano.Installation.Interfaces.Services;
using Valdano.Installation.Log;

namespace Valdano.Installation.Component.Actions
{
    [TcAction("ReadXml")]
    public class TcReadXml : TcAction, TiPreparableAction
    {
        public TcReadXml(
            TiLogger logger,
            TiPackageInstaller installationController,
            TiStringExpander stringExpander,
            XElement self)
            : base(logger, installationController, stringExpander, self)
        {
        }

        public void Prepare()
        {
            // Property is used as written, unlike Source and Path, which pass through the string
            // expander.
            var property = GetAttribute("Property");
            var source = GetExpandedAttribute("Source");
            var xpath = GetExpandedAttribute("Path");

            var document = ReadXmlFile(source);
            var value = document.XPathEvaluate(xpath);

            // This check must come before the IEnumerable branch, because a string is also
            // IEnumerable and would otherwise be treated as a sequence of characters.
            if (value is bool || value is double || value is string)
            {
                Properties.Set(property, value);
                return;
            }

            var valueSeq = value as IEnumerable;
            if (valueSeq != null)
            {
                var content = valueSeq.Cast<object>().ToArray();
                if (!content.Any())
                {
                    // An empty match sets an empty string rather than leaving the property at its
                    // previous value.
                    Properties.Set(property, string.Empty);
                    return;
                }

                // Values are joined without a separator, so two matched elements with text "a" and
                // "b" give "ab". Other node kinds, such as text or comment nodes, map to null,
                // which adds nothing when concatenated.
                var stringValue = content
                    .Select(r =>
                    {
                        var att = r as XAttribute;
                        if (att != null) return att.Value;

                        var element = r as XElement;
                        if (element != null) return element.Value;

                        return null;
                    })
                    .Aggregate((a, b) => a + b);

                Properties.Set(property, stringValue);
                return;
            }

            Logger.Warn("XPath expression returned result of unexpected type {0}. Setting property without conversion.", xpath);
        }

        protected internal virtual XDocument ReadXmlFile(string fileName)
        {
            using (var fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                using (var xmlReader = XmlReader.Create(fileStream))
                {
                    return XDocument.Load(xmlReader, LoadOptions.SetLineInfo);
                }
            }
        }
    }
}
