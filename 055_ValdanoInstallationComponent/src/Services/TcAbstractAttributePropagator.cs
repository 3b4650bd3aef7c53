using System.Linq;
using System.Xml.Linq;

namespace Valdano.Installation.Component.Services
{
	internal abstract class TcAbstractAttributePropagator
	{
		protected abstract bool IsLocalAttribute(XAttribute a);
		protected abstract void SetDefaults(XElement element);
		protected abstract void SetAttribute(XAttribute attribute, XElement target);

		public virtual void PropagateAttributes(XElement root)
		{
			// Descendants are visited in document order, parents before children, so a value
			// copied down one level is copied again from the child to its own children.
			var elements = root.Descendants().ToList();
			foreach (var element in elements)
			{
				// set defaults
				SetDefaults(element);

				// get global attributes (non-local attributes)
				var globalAttributes = element.Attributes().Where(a => !IsLocalAttribute(a)).ToList();

				// loop over all child elements
				foreach (var child in element.Elements())
				{
					// copy global attributes over from parent
					foreach (var attribute in globalAttributes) SetAttribute(attribute, child);
				}
			}
		}
	}
}
