/*
 * Parses component metadata XML into a configuration. Both LoadConfiguration overloads first
 * flatten every Apply element and then pass the root element to the injected configuration
 * factory, so the factory never sees Apply wrappers.
 */
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Valdano.Installation.Log;

namespace Valdano.Installation.Component.Configuration
{
    internal class TcComponentConfigurationReader : TiConfigurationReader
    {
        private readonly TiLogger logger;
        private readonly TiConfigurationFactory configurationFactory;

        public TcComponentConfigurationReader(TiLogger logger, TiConfigurationFactory configurationFactory)
        {
            this.logger = logger;
            this.configurationFactory = configurationFactory;
        }

        public TcConfiguration LoadConfiguration(Stream metadataStream)
        {
            logger.Info("Loading configuration file");
            var xmlReaderSettings = new XmlReaderSettings { IgnoreWhitespace = true };
            // With default XmlReaderSettings the reader leaves the stream open when it is
            // disposed, so the caller still owns metadataStream.
            using (var metadataReader = XmlReader.Create(metadataStream, xmlReaderSettings))
            {
                var xDocument = System.Xml.Linq.XDocument.Load(metadataReader, LoadOptions.SetLineInfo);
                HandleApplyElements(xDocument);
                return this.configurationFactory.CreateConfiguration(xDocument.Root);
            }
        }

        /// <summary>
        /// The passed document is changed in place and has no Apply elements after this call.
        /// </summary>
        public TcConfiguration LoadConfiguration(XDocument document)
        {
            logger.Info("Loading configuration from XDocument");
            HandleApplyElements(document);
            return this.configurationFactory.CreateConfiguration(document.Root);
        }

        /// <summary>
        /// Example: &lt;Apply Condition="x"&gt;&lt;File Name="a"/&gt;&lt;File
        /// Name="b"/&gt;&lt;/Apply&gt; becomes two File elements that each carry Condition="x".
        /// SetAttributeValue overwrites a child attribute of the same name, and outer Apply
        /// elements are handled later, so their values win over inner ones.
        /// </summary>
        private void HandleApplyElements(XContainer node)
        {
            foreach (var applyElement in node.Descendants("Apply").Reverse().ToArray())
            {
                // Innermost Apply elements are handled first, so nested Apply children have already
                // been replaced by their contents when the outer Apply is reached.
                var children = applyElement.Elements().ToArray();
                foreach (var attribute in applyElement.Attributes())
                {
                    foreach (var copiedElement in children)
                    {
                        copiedElement.SetAttributeValue(attribute.Name, attribute.Value);
                    }
                }

                // Only the child elements are put back, so text placed directly inside an Apply is
                // dropped.
                applyElement.ReplaceWith(children.Cast<object>());
            }
        }
    }
}
