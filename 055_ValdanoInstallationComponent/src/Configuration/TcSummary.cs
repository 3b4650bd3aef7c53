/*
 * Reads component summary data from one XML element on demand. Each property looks up its child
 * element again on every get and nothing is cached, so later edits to the element show up on the
 * next read. Text values go through the AsString, AsLocalizedString and AsBoolean helpers, and the
 * version is parsed into a TcSemanticVersion from which the obsolete Version is derived.
 */
namespace Valdano.Installation.Component.Configuration
{
    using System;
    using CompatibilityHelpers;
    using Valdano.Annotations;
    using Valdano.Annotations.Code;
    using Valdano.Installation.Component.Configuration;
    using Valdano.Installation.Component.Interface;
    using Valdano.Installation.Interfaces.XmlHelpers;
    using Valdano.SemanticVersioning;

    public class TcSummary : TiComponentSummary
    {
        /// <summary>
        /// The only state; set once in the constructor and not null afterwards.
        /// </summary>
        private readonly System.Xml.Linq.XElement m_element;

        public TcSummary([NotNull] System.Xml.Linq.XElement element)
        {
            // Rejecting null here lets every getter dereference m_element without a check.
            if (element == null)
            {
                throw new ArgumentNullException(nameof(element));
            }

            m_element = element;
        }

        public System.Xml.Linq.XElement Element => m_element;

        /// <seealso cref="TiComponentSummary"/>
        public string Id
        {
            get
            {
                // Id and LegacyId are separate children; reading one never falls back to the
                // other.
                return m_element.OwnElement("Id").AsString();
            }
        }

        /// <seealso cref="TiComponentSummary"/>
        public string LegacyId
        {
            get
            {
                return m_element.OwnElement("LegacyId").AsString();
            }
        }

        /// <seealso cref="TiComponentSummary"/>
        public TcLocalizedString CompleteName
        {
            get
            {
                // CompleteName, DisplayName and Name are three independent children, each turned
                // into a TcLocalizedString on its own.
                return m_element.OwnElement("CompleteName").AsLocalizedString();
            }
        }

        /// <seealso cref="TiComponentSummary"/>
        public TcLocalizedString DisplayName
        {
            get
            {
                return m_element.OwnElement("DisplayName").AsLocalizedString();
            }
        }

        /// <seealso cref="TiComponentSummary"/>
        public TcLocalizedString Name
        {
            get
            {
                return m_element.OwnElement("Name").AsLocalizedString();
            }
        }

        /// <seealso cref="TiComponentSummary"/>
        [Obsolete("Use SemanticVersion instead.")]
        public Version Version
        {
            get
            {
                // Relies on an explicit conversion operator defined by TcSemanticVersion, since
                // System.Version is sealed and cannot be its base type; each call parses the
                // Version element again through SemanticVersion.
                return (Version)SemanticVersion;
            }
        }

        /// <seealso cref="TiComponentSummary"/>
        public TcSemanticVersion SemanticVersion
        {
            get
            {
                // Unlike most properties here, Version is found with the plain LINQ to XML Element
                // lookup, which matches a child by its exact XName.
                return m_element.Element("Version").AsSemanticVersion(false);
            }
        }

        /// <seealso cref="TiComponentSummary"/>
        public string VersionAsString
        {
            get
            {
                // Returns the Version text as written, without the semantic version parsing that
                // SemanticVersion does.
                return m_element.Element("Version").AsString();
            }
        }

        /// <seealso cref="TiComponentSummary"/>
        public string Company
        {
            get
            {
                return m_element.OwnElement("Company").AsString();
            }
        }

        /// <seealso cref="TiComponentSummary"/>
        public string Copyright
        {
            get
            {
                return m_element.OwnElement("Copyright").AsString();
            }
        }

        /// <seealso cref="TiComponentSummary"/>
        public TcLocalizedString Description
        {
            get
            {
                var descriptionElement = m_element.OwnElement("Description");
                return descriptionElement.AsLocalizedString();
            }
        }

        /// <seealso cref="TiComponentSummary"/>
        public string Group
        {
            get
            {
                var group = m_element.OwnElement("Group");
                return group.AsString();
            }
        }

        /// <seealso cref="TiComponentSummary"/>
        public bool IsPatch
        {
            get
            {
                var isPatch = m_element.OwnElement("IsPatch");
                // IsPatch and IsSelfUpdate both read their child through AsBoolean(false).
                return isPatch.AsBoolean(false);
            }
        }

        /// <seealso cref="TiComponentSummary"/>
        public string PatchBaseVersion
        {
            get
            {
                var element = m_element.OwnElement("PatchBaseVersion");
                // Returned as plain text, not parsed like SemanticVersion.
                return element.AsString();
            }
        }

        /// <seealso cref="TiComponentSummary"/>
        public bool IsSelfUpdate
        {
            get
            {
                var element = m_element.OwnElement("IsSelfUpdate");
                return element.AsBoolean(false);
            }
        }
    }
}
