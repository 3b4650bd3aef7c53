/*
 * Extension helpers that append a child element with "unit" and "value" attributes to an XElement.
 * Each typed wrapper passes a fixed unit string to AddAttr.
 */
using System.Xml.Linq;

namespace Local
{
  static class Util
  {
	public static XElement AddAttr(this XElement elem, string name, string unit, object value)
	{
	  var res = new XElement(name);
	  res.SetAttributeValue("unit", unit);
	  res.SetAttributeValue("value", value);
	  elem.Add(res);
	  // Returns the parent, not the new child, so chained calls add siblings. For example,
	  // elem.AddMM("W", 5).AddNo("N", 2) gives elem two children.
	  return elem;
	}
        public static XElement AddT(this XElement elem, string name, object value)
	{
	  return elem.AddAttr(name, "Text", value);
	}
	public static XElement AddMM(this XElement elem, string name, object value)
	{
	  return elem.AddAttr(name, "MilliMeter", value);
	}
	public static XElement AddNo(this XElement elem, string name, object value)
	{
	  return elem.AddAttr(name, "NaturalNumber", value);
	}
	public static XElement AddEnum(this XElement elem, string name, object value)
	{
	  return elem.AddAttr(name, "Enumeration", value);
	}
	public static XElement AddDeg(this XElement elem, string name, object value)
	{
	  return elem.AddAttr(name, "Degrees", value);
	}
	public static XElement AddReal(this XElement elem, string name, object value)
	{
	  return elem.AddAttr(name, "RealNumber", value);
	}

      }
}
