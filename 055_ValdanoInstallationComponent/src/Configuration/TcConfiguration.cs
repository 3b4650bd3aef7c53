/*
 * Wraps the root element of a component configuration and exposes it through two interfaces. The
 * Summary child is wrapped once in the constructor, while ForceX86 and Directories read the
 * element again on each access. The explicit TiConfiguration members forward to that Summary, so
 * names and versions come from the Summary element only.
 */
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Valdano.Installation.Component.Interface;
using Valdano.Installation.Interfaces.Models.Package;
using Valdano.Installation.Interfaces.XmlHelpers;
using Valdano.SemanticVersioning;

namespace Valdano.Installation.Component.Configuration
{
    public class TcConfiguration : TiComponentConfiguration, TiConfiguration
    {
        public static readonly XNamespace XML_NAMESPACE = XNamespace.Get("uif:Valdano.Installation.Component");

        /// <summary>
        /// Shared by all instances; it holds a single mapping, from the empty prefix to the
        /// component namespace URI.
        /// </summary>
        public static readonly IXmlNamespaceResolver NAMESPACE_RESOLVER = new TcNamespaceResolver();

        private class TcNamespaceResolver : IXmlNamespaceResolver
        {
            readonly System.Collections.Generic.Dictionary<string, string> m_namespaces =
                new System.Collections.Generic.Dictionary<string, string>
                {
                    {"", "uif:Valdano.Installation.Component"}
                };

            /// <summary>
            /// The scope argument is ignored; the same one-entry dictionary is returned for every
            /// scope.
            /// </summary>
            public System.Collections.Generic.IDictionary<string, string> GetNamespacesInScope(XmlNamespaceScope scope)
            {
                return m_namespaces;
            }

            public string LookupNamespace(string prefix)
            {
                // Unknown prefixes yield null rather than throwing.
                return m_namespaces.ContainsKey(prefix) ? m_namespaces[prefix] : null;
            }

            public string LookupPrefix(string namespaceName)
            {
                // Returns null when no prefix maps to namespaceName, since FirstOrDefault over
                // strings defaults to null.
                return
                    m_namespaces.Where(p => p.Value.Equals(namespaceName))
                        .Select(p => p.Key).FirstOrDefault();
            }
        }

        public XElement Element { get; private set; }

        public bool ForceX86
        {
            // ForceX86 is read from an attribute on the root element itself, not from the Summary
            // element.
            get { return Element.OwnAttribute("ForceX86").AsBoolean(false); }
        }

        public TcSummary Summary { get; private set; }

        TiComponentSummary TiComponentConfiguration.Summary
        {
            get { return this.Summary; }
        }

        public TcConfiguration(XElement element)
        {
            Element = element;
            Summary = new TcSummary(element.RequiredElement("Summary"));
        }

        public XElement Directories
        {
            get
            {
                return this.Element.OwnElement("Directories");
            }
        }

        TcLocalizedString TiConfiguration.CompleteName
        {
            get { return this.Summary.CompleteName; }
        }

        TcLocalizedString TiConfiguration.Name
        {
            get { return this.Summary.Name; }
        }

        [System.Obsolete("Use SemanticVersion instead")]
        System.Version TiConfiguration.Version
        {
            get { return this.Summary.Version; }
        }

        TcSemanticVersion TiConfiguration.SemanticVersion
        {
            get { return this.Summary.SemanticVersion; }
        }
    }
}
