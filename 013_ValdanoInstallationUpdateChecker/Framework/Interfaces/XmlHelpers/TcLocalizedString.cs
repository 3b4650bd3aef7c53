using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace Valdano.Installation.Interfaces.XmlHelpers
{
	/// <summary>
	/// A text with translations. In XML each translation is a Text element with a Language
	/// attribute (empty for the neutral text); an element with plain content is the neutral text.
	/// ToString picks the translation for the current UI culture, then its parent culture, then
	/// the neutral text, then the first translation.
	/// </summary>
	public class TcLocalizedString
	{
		private readonly Dictionary<string, string> translations = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		public TcLocalizedString(string neutralText)
		{
			translations[string.Empty] = neutralText ?? string.Empty;
		}

		public TcLocalizedString(IEnumerable<KeyValuePair<string, string>> texts)
		{
			foreach (var text in texts)
				translations[text.Key ?? string.Empty] = text.Value ?? string.Empty;
		}

		public IDictionary<string, string> Translations => translations;

		public string Get(CultureInfo culture)
		{
			for (var c = culture; c != null; c = c.Parent)
			{
				if (translations.TryGetValue(c.Name, out var text))
					return text;
				if (c.Equals(CultureInfo.InvariantCulture))
					break;
			}
			if (translations.TryGetValue(string.Empty, out var neutral))
				return neutral;
			return translations.Values.FirstOrDefault() ?? string.Empty;
		}

		/// <summary>Writes one Text element per translation (no enclosing element).</summary>
		public void WriteXml(XmlWriter writer)
		{
			foreach (var pair in translations)
			{
				writer.WriteStartElement("Text");
				writer.WriteAttributeString("Language", pair.Key);
				writer.WriteString(pair.Value);
				writer.WriteEndElement();
			}
		}

		public override string ToString()
		{
			return Get(CultureInfo.CurrentUICulture);
		}

		public static implicit operator string(TcLocalizedString value)
		{
			return value?.ToString();
		}
	}
}
