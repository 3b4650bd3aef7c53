/*
 * Wraps an inner property service and adds read-only properties named by the Id attributes under
 * the Directories element. Such an Id resolves to the item's path, built from the Name attributes
 * of its enclosing Directory elements and its own Name, then expanded. Other names, and SetParent,
 * HasParent and ToXElement, go straight to the inner service, while Set and Import reject file
 * Ids.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Valdano.Annotations;
using Valdano.Installation.Component.Actions;
using Valdano.Installation.Interfaces.Services;
using Valdano.Installation.Interfaces.XmlHelpers;

namespace Valdano.Installation.Component.Interface
{
    /// <summary>
    /// Property service used within the component configuration. It internally contains an inner property service and
    /// additionally resolves expanded file paths.
    /// </summary>
    [DontBind]
    public class TcFilePathPropertyService : TiPropertyService
    {
        private readonly XName xNameId = "Id";

        private readonly XElement directories;
        private readonly TiPropertyService propertyService;
        private readonly TiStringExpander stringExpander;
        public TcFilePathPropertyService(XElement directories, TiPropertyService propertyService, TiStringExpander stringExpander)
        {
            this.directories = directories;
            this.propertyService = propertyService;
            this.stringExpander = stringExpander;
        }

        public void Set(string name, object value)
        {
            if (IsFileId(name))
            {
                throw new InvalidOperationException(
                    $"Cannot set property {name} because it is a reference to a file or directory ID");
            }

            this.propertyService.Set(name, value);
        }

        public T Get<T>(string name)
        {
            // The bool from TryGetValue is discarded, so a missing name returns whatever the inner
            // service wrote to its out parameter; a file Id requested with a type other than
            // string or object still throws.
            TryGetValue(name, out T value);
            return value;
        }

        public bool TryGetValue<T>(string name, out T value)
        {
            if (!IsFileId(name))
            {
                return propertyService.TryGetValue(name, out value);
            }

            // Object is allowed because the string path can be boxed; any other T, even one
            // convertible from string, is refused.
            if (typeof(T) != typeof(string) && typeof(T) != typeof(object))
            {
                throw new InvalidOperationException(
                    $"{name} is a reference to a file or directory ID. The requested return type must be string.");
            }

            value = (T) (object) GetFileId(name);
            if (value != null)
            {
                return true;
            }

            value = default(T);
            return false;
        }

        public void SetParent(TiPropertyService parent)
        {
            propertyService.SetParent(parent);
        }

        public bool HasParent()
        {
            return propertyService.HasParent();
        }

        public bool Import(string name)
        {
            if (IsFileId(name))
            {
                throw new InvalidOperationException($"{name} is a reference to a file or directory ID. It cannot be imported from the parent context.");
            }

            return propertyService.Import(name);
        }

        public void Export(string name)
        {
            if (IsFileId(name))
            {
                // export the result of the string as <c>name</c> property
                var result = Get<string>(name);
                // Calling the inner service directly bypasses the guard in this class's Set. The
                // path is stored only long enough to export it and is then overwritten with null,
                // so what gets exported is a snapshot of the path.
                propertyService.Set(name, result);
                propertyService.Export(name);
                propertyService.Set(name, null);
                return;
            }

            propertyService.Export(name);
        }

        public XElement ToXElement()
        {
            return propertyService.ToXElement();
        }

        private bool IsFileId(string name)
        {
            // Scans the whole Directories subtree on every call and matches Id on any element,
            // whatever its name.
            return directories.Descendants().Any(e => (string)e.Attribute(xNameId) == name);
        }

        private string GetFileId(string name)
        {
            var fileNode = directories.Descendants().FirstOrDefault(e => e.Attribute("Id")?.Value == name);
            if (fileNode != null)
            {
                return GetExpandedItemPath(fileNode);
            }
            return null;
        }

        /// <summary>
        /// Example: for an item with Name c inside Directory b inside Directory a, Ancestors yields
        /// b then a, Reverse makes it a, b, and these are combined from the empty seed before c is
        /// added.
        /// </summary>
        private string GetExpandedItemPath(XElement item)
        {
            // This aggregate uses the overload with explicit seed, because the overload without seed
            // throws InvalidOperationException for an empty sequence.
            var directoryStructure = item.Ancestors("Directory").Attributes("Name").Select(a => a.Value)
                .Reverse().Aggregate(string.Empty, TcInstallFiles.MyPathCombine);
            var fileName = item.RequiredAttribute("Name").Value;
            var absolutePath = TcInstallFiles.MyPathCombine(directoryStructure, fileName);
            // Passing this service lets placeholders in the combined path resolve through it,
            // including other file Ids.
            return stringExpander.ExpandString(absolutePath, this);
        }
    }
}
