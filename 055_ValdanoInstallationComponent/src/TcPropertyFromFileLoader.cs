/*
 * Copies name-value pairs from the Property children of an XML Properties element into a
 * TiPropertyService, reading them either from a file or from an XML string. The file form takes
 * both parts from the Name and Value attributes. The string form takes the name from the Name
 * attribute and the value from the element text. Entries that lack a part are logged and skipped,
 * and any exception is logged rather than thrown, so properties set before the exception stay set.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using Newtonsoft.Json;
using Valdano.Annotations;
using Valdano.Installation.Interfaces.Services;
using Valdano.Installation.Interfaces.Services.Inventory;
using Valdano.Installation.Interfaces.XmlHelpers;
using Valdano.Installation.Log;
using Valdano.SemanticVersioning;
using SystemWrapper.IO;

// ReSharper disable CheckNamespace
namespace Valdano.Installation.Component {
  internal class TcPropertyFromFileLoader : TiPropertyFromFileLoader {
    private readonly TiLogger logger;
    private readonly IFileWrap fileWrap;

    public TcPropertyFromFileLoader(TiLogger logger, IFileWrap fileWrap) {
      this.logger = logger;
      this.fileWrap = fileWrap;
    }

    public void LoadProperties(string filePath, TiPropertyService propertyService) {
      if (!fileWrap.Exists(filePath)) {
        logger.Info("Skip loading of Properties from Config because config file doesn't exist. (Path: {0})", filePath);
        return;
      }

      try {
        XElement propertiesElement = XDocument.Parse(fileWrap.ReadAllText(filePath)).RequiredElement(XName.Get("Properties"));
        logger.Info("Loading properties from file: {0}", filePath);

        foreach (XElement element in propertiesElement.Elements(XName.Get("Property"))) {
          string name = element.Attribute(XName.Get("Name"))?.Value;
          string value = element.Attribute(XName.Get("Value"))?.Value;
          // An empty Value attribute still counts and is set; only a missing attribute causes a
          // skip, unlike the string form, which also skips empty text.
          if (name == null || value == null) {
            logger.Warn("Skipping element because of missing name or value. (Line: {0})", ((IXmlLineInfo) element).LineNumber);
            continue;
          }
          propertyService.Set(name, value);
        }
      } catch (Exception exception) {
        logger.ErrorException("Error loading properties from properties config file: " + filePath, exception);
      }
    }

    public void LoadPropertiesFromXmlString(string xmlContent, TiPropertyService propertyService) {
      // Null and empty input return early with an info message, not an error.
      if (string.IsNullOrEmpty(xmlContent)) {
        logger.Info("Skip loading of Properties from Config because xmlContent is empty");
        return;
      }

      try {
        var parsedXml = XDocument.Parse(xmlContent);
        // A missing Properties root is treated as nothing to load rather than as an error.
        var propertiesElement = parsedXml.Element(XName.Get("Properties"));
        if (propertiesElement == null) {
          logger.Info("Skip loading of Properties from Config because Properties element does not exist.");
          return;
        }

        foreach (XElement element in propertiesElement.Elements(XName.Get("Property"))) {
          string name = element.Attribute(XName.Get("Name"))?.Value;
          // XElement.Value joins all text inside the element, including text in child elements.
          string value = element.Value;
          if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(value)) {
            logger.Warn("Skipping element because of missing/empty name or value. (Line: {0})", ((IXmlLineInfo) element).LineNumber);
            continue;
          }
          propertyService.Set(name, value);
        }
      } catch (Exception exception) {
        logger.ErrorException("Error loading properties from properties config file: " + xmlContent, exception);
      }
    }
  }
}
