/*
 * Patches an XML file in place, driven by the Add, Replace and Remove child elements of the
 * action's own XML. Execute loads the Destination file and takes each child whose condition holds.
 * It expands that child's content through the properties and applies it as an XPath-driven edit to
 * the same in-memory tree. It then saves the result while the file's attributes are temporarily
 * cleared. Before that save, the current file is copied into the rollback folder and the copy's
 * name is stored in the action's Backup attribute. Rollback copies that file back over Destination
 * and Commit deletes it, so both rely on a prior Execute having saved.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using CompatibilityHelpers;
using Valdano.Installation.Component.Interface;
using Valdano.Installation.Component.Interface.Actions;
using Valdano.Installation.Component.Interface.Services;
using Valdano.Installation.Component.Services;
using Valdano.Installation.Interfaces.Exceptions;
using Valdano.Installation.Interfaces.Services;
using Valdano.Installation.Interfaces.XmlHelpers;
using Valdano.Installation.Log;

namespace Valdano.Installation.Component.Actions
{
    [TcAction("PatchXml")]
    public class TcPatchXml : TcExecutableAction, TiCommittableAction
    {
        private readonly TiSystemProperties _systemProperties;
        private readonly TiUserDialogMediator _userDialogMediator;

        /// <summary>
        /// When true, whitespace-only text is dropped on load and the output is indented on save,
        /// so the whole file is re-laid out. When false, the original whitespace nodes are kept and
        /// written back without added indentation. The value is read once from the FormatResult
        /// attribute and defaults to false.
        /// </summary>
        private bool FormatResult { get; }

        public TcPatchXml(
            TiLogger logger,
            TiPackageInstaller installationController,
            TiStringExpander stringExpander,
            TiSystemProperties systemProperties,
            TiUserDialogMediator userDialogMediator,
            XElement self)
            : base(logger, installationController, stringExpander, self)
        {
            _systemProperties = systemProperties;
            _userDialogMediator = userDialogMediator;
            FormatResult = self.Attribute("FormatResult").AsBoolean(false);
        }

        public override void Execute(Action<double, string> progressCallback)
        {
            var destination = GetExpandedAttribute("Destination");
            var isIgnoreReadOnly = GetAttribute("IgnoreReadOnly", false).AsBoolean(false);

            XDocument document = null;
            // When Try reports failure here the action stops before patching or writing, so no
            // Backup attribute is set and a later Rollback has nothing to restore.
            if (!Try(() => { document = ReadXmlFile(destination); }, TeIgnoreErrors.ReadFile))
            {
                Logger.Info("The file {0} could not be read, but the error was ignored.", destination);
                return;
            }

            // Operations run in document order against one tree, so a later XPath sees earlier
            // edits; for example, an Add inserting an item element followed by a Remove of //item
            // also deletes the new element.
            foreach (var operation in Self.Elements())
            {
                // A skipped operation is neither expanded nor applied, so its content keeps its
                // unexpanded text.
                if (!CheckCondition(operation))
                    continue;

                ExpandOperation(operation);
                ApplyOperation(document, operation);
            }

            // The file's attributes are cleared only around the save and restored right after it,
            // so a read-only Destination can be overwritten and keeps its flags once the new
            // content is written.
            var attributeBackup = new TcFileAttributesBackup(destination, _userDialogMediator, isIgnoreReadOnly);
            attributeBackup.QueryOverwriteReadonlyFlag();
            attributeBackup.SetNormal();
            SaveXmlFile(document, destination);
            attributeBackup.RestoreAttributes();
        }

        public override void Rollback(Action<double, string> progressCallback)
        {
            var destination = GetExpandedAttribute("Destination");
            // Backup holds only the file name of the copy made by SaveXmlFile; a blank value means
            // Execute never saved, or Destination did not exist before the save.
            var backupFileName = GetExpandedAttribute("Backup", false);
            if (TcString.IsNullOrWhiteSpace(backupFileName))
            {
                Logger.Debug("For File {0} was no backup created. Skip Rollback", destination);
                return;
            }

            var backupFilePath = Path.Combine(_systemProperties.RollbackFolder, backupFileName);
            if (!File.Exists(backupFilePath))
            {
                Logger.Warn("Backup {0} is missing! No rollback possible", backupFilePath);
                return;
            }

            Logger.Debug("Rollback File: {0} => {1}", backupFilePath, destination);

            // This passes true where Execute passes the IgnoreReadOnly setting, so restoring does
            // not depend on that attribute.
            var attributeBackup = new TcFileAttributesBackup(destination, _userDialogMediator, true);
            attributeBackup.QueryOverwriteReadonlyFlag();
            attributeBackup.SetNormal();
            // The outcome of Try is not checked here, so the attribute restore runs whenever Try
            // returns.
            Try(() => File.Copy(backupFilePath, destination, true));
            attributeBackup.RestoreAttributes();
        }

        public void Commit()
        {
            // This uses the same Backup name as Rollback; after the copy is deleted, a Rollback
            // would find the name but no file and only log a warning.
            var fileName = GetExpandedAttribute("Backup", false);
            if (TcString.IsNullOrWhiteSpace(fileName))
            {
                Logger.Debug("For a xml file was no backup created. Skip Commit");
                return;
            }

            var filePath = Path.Combine(_systemProperties.RollbackFolder, fileName);

            if (!File.Exists(filePath))
            {
                Logger.Warn("Backup {0} is missing! Deleting not possible", filePath);
                return;
            }

            Logger.Debug("Delete file: {0}", filePath);
            Try(() => File.Delete(filePath));
        }

        protected internal virtual XDocument ReadXmlFile(string fileName)
        {
            // The file is opened for reading only, so it can be loaded while a read-only flag is
            // still set; attributes are cleared later, just for the save.
            using (var fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                var settings = new XmlReaderSettings {IgnoreWhitespace = FormatResult};
                using (var xmlReader = XmlReader.Create(fileStream, settings))
                {
                    return XDocument.Load(xmlReader, LoadOptions.SetLineInfo);
                }
            }
        }

        protected internal virtual void SaveXmlFile(XDocument document, string fileName)
        {
            // The backup is taken before the FileStream below truncates the file with
            // FileMode.Create; taking it later would copy an empty or partial file. A null name,
            // meaning no existing file, removes the Backup attribute, which Rollback treats as
            // nothing to restore.
            Self.SetAttributeValue("Backup", CreateBackupCopy(fileName));

            using (var fileStream = new FileStream(fileName, FileMode.Create, FileAccess.Write))
            {
                var settings = new XmlWriterSettings {Indent = FormatResult};
                using (var xmlWriter = XmlWriter.Create(fileStream, settings))
                {
                    document.Save(xmlWriter);
                }
            }
        }

        /// <summary>
        /// Only descendants are walked, so the operation element's own attributes (Path, Type,
        /// Position, Name, IgnoreIfMissing) are not expanded here. Text, comment and attribute
        /// values inside it are overwritten in place with the expanded strings, so the expanded
        /// values remain in Self afterwards.
        /// </summary>
        private void ExpandOperation(XElement operation)
        {
            foreach (var node in operation.DescendantNodes())
            {
                var textNode = node as XText;
                if (textNode != null)
                {
                    textNode.Value = StringExpander.ExpandString(textNode.Value, Properties);
                }

                var commentNode = node as XComment;
                if (commentNode != null)
                {
                    commentNode.Value = StringExpander.ExpandString(commentNode.Value, Properties);
                }

                var xmlElement = node as XElement;
                if (xmlElement != null)
                {
                    foreach (var attribute in xmlElement.Attributes())
                    {
                        attribute.Value = StringExpander.ExpandString(attribute.Value, Properties);
                    }
                }
            }
        }

        /// <summary>
        /// The dispatch uses the local name only, ignoring any namespace. An unknown name throws
        /// before SaveXmlFile, so the file is left unwritten.
        /// </summary>
        private void ApplyOperation(XDocument document, XElement operation)
        {
            switch (operation.Name.LocalName)
            {
                case "Add":
                    ApplyAdd(document, operation);
                    break;

                case "Replace":
                    ApplyReplace(document, operation);
                    break;

                case "Remove":
                    ApplyRemove(document, operation);
                    break;

                default:
                    throw new TcConfigurationError(string.Format(
                        "PatchXml does not support operation \"{0}\"",
                        operation.Name.LocalName));
            }
        }

        private void ApplyAdd(XDocument document, XElement operation)
        {
            // Type selects what is built from the operation's content; Position selects where it
            // goes relative to each matched element.
            var type = operation.Attribute("Type").AsEnum<TeElementType>();
            var position = operation.Attribute("Position").AsEnum<TePosition>();
            var ignoreIfMissing = StringExpander.ExpandBool(operation.Attribute("IgnoreIfMissing").AsString(), Properties);

            // Only element matches are kept, so an XPath selecting attributes or text yields no
            // targets here and fails unless IgnoreIfMissing is set.
            var targets = GetTargets<XElement>(document, operation);
            if (!targets.Any() && !ignoreIfMissing)
                throw new TcPatchXmlFailedException("XPath expression returned no elements");

            foreach (var target in targets)
            {
                // A new object is built per target, so each matched element gets its own
                // XAttribute. For the Element type the operation's child nodes still have a
                // parent, and LINQ to XML copies such nodes on insertion, so the content stays
                // available for the next target.
                var objectToAdd = GetObjectToAdd(operation, type);
                switch (position)
                {
                    case TePosition.LastChild:
                        target.Add(objectToAdd);
                        break;

                    case TePosition.FirstChild:
                        target.AddFirst(objectToAdd);
                        break;

                    case TePosition.Before:
                        target.AddBeforeSelf(objectToAdd);
                        break;

                    case TePosition.After:
                        target.AddAfterSelf(objectToAdd);
                        break;

                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        private void ApplyReplace(XDocument document, XElement operation)
        {
            var ignoreIfMissing = StringExpander.ExpandBool(operation.Attribute("IgnoreIfMissing").AsString(), Properties);
            var targets = GetTargets<XObject>(document, operation);
            if (!targets.Any() && !ignoreIfMissing)
                throw new TcPatchXmlFailedException("XPath expression returned nothing");

            foreach (var target in targets)
            {
                var attribute = target as XAttribute;
                if (attribute != null)
                {
                    // An attribute match takes the operation's concatenated text; for example,
                    // Path "//add[@key='Port']/@value" with content 8080 sets value="8080".
                    attribute.SetValue(operation.Value);
                    continue;
                }

                var node = target as XNode;
                if (node != null)
                {
                    // A node match is swapped for the operation's child nodes. An operation with
                    // no children therefore just deletes the node, and several children replace
                    // one node with all of them.
                    node.ReplaceWith(operation.Nodes());
                    continue;
                }

                throw new TcPatchXmlFailedException(string.Format(
                    "XPath returned unexpected type {0}", target.GetType().Name));
            }
        }

        private void ApplyRemove(XDocument document, XElement operation)
        {
            var ignoreIfMissing = StringExpander.ExpandBool(operation.Attribute("IgnoreIfMissing").AsString(), Properties);
            // Targets are already materialised into an array, so removing one match does not
            // disturb the iteration over the remaining ones.
            var targets = GetTargets<XObject>(document, operation);
            if (!targets.Any() && !ignoreIfMissing)
                throw new TcPatchXmlFailedException("XPath expression returned nothing");

            foreach (var target in targets)
            {
                var attribute = target as XAttribute;
                if (attribute != null)
                {
                    attribute.Remove();
                    continue;
                }

                var node = target as XNode;
                if (node != null)
                {
                    node.Remove();
                    continue;
                }

                throw new TcPatchXmlFailedException(string.Format(
                    "XPath returned unexpected type {0}", target.GetType().Name));
            }
        }

        private static T[] GetTargets<T>(XDocument document, XElement operation) where T : XObject
        {
            // The Path value is used exactly as written; it is not passed through the string
            // expander.
            var xpathAttr = operation.Attribute("Path");
            if (xpathAttr == null)
                throw new TcConfigurationError("Path attribute is missing");

            var path = xpathAttr.Value;
            // XPathEvaluate returns a bool, double, string or node sequence. Scalars are rejected,
            // but a string is itself IEnumerable and so passes the check, yielding no XObject
            // targets, which makes it count as an empty match.
            var value = document.XPathEvaluate(path);

            var enumerable = value as IEnumerable;
            if (!(value is IEnumerable))
            {
                throw new TcPatchXmlFailedException(string.Format(
                    "XPath expression returned unexpected type {0}", value.GetType().FullName));
            }

            // OfType drops matches that are not of type T, and ToArray fixes the match set before
            // any edit changes the tree.
            return enumerable.OfType<T>().ToArray();
        }

        private static object GetObjectToAdd(XElement operation, TeElementType type)
        {
            switch (type)
            {
                case TeElementType.Element:
                    return operation.Nodes();

                case TeElementType.Attribute:
                    // The attribute name comes from the operation's Name attribute, which is not
                    // expanded; the value comes from its expanded text.
                    return new XAttribute(operation.Attribute("Name").Value, operation.Value);

                case TeElementType.Text:
                    // A plain string is added by LINQ to XML as a text node holding the
                    // operation's concatenated text.
                    return operation.Value;

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        private string CreateBackupCopy(string file)
        {
            if (!File.Exists(file))
                return null;

            // The backup is named by a GUID in "N" format (32 hex digits, no hyphens). Only this
            // name, not the full path, is stored, so Rollback and Commit recombine it with
            // RollbackFolder.
            var guid = Guid.NewGuid().ToString("N");
            var backupFile = Path.Combine(_systemProperties.RollbackFolder, guid);
            File.Copy(file, backupFile, true);
            return guid;
        }

        /// <summary>
        /// The values are named after the accepted contents of an Add operation's Type attribute.
        /// </summary>
        private enum TeElementType
        {
            Element,
            Attribute,
            Text
        }

        /// <summary>
        /// The values are named after the accepted contents of an Add operation's Position
        /// attribute; Before and After insert siblings, the others insert children.
        /// </summary>
        private enum TePosition
        {
            LastChild,
            FirstChild,
            Before,
            After
        }
    }
}
