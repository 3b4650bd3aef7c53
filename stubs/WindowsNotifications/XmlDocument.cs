// Stands in for Windows.Data.Xml.Dom.XmlDocument of the Windows Runtime: the toast XML is parsed with System.Xml.
namespace Windows.Data.Xml.Dom
{
    public sealed class XmlDocument
    {
        readonly System.Xml.XmlDocument mDoc = new System.Xml.XmlDocument();

        public void LoadXml(string xml) => mDoc.LoadXml(xml);

        internal System.Xml.XmlDocument Dom => mDoc;
    }
}
