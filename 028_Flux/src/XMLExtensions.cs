using System.Xml.Linq;

namespace Flux;

public static class XMLExtensions
{
    public static string Attrib(this XElement elem, string name) => elem.AttributeS(name);

    public static double AttributeD(this XElement elem, string name)
    {
        var a = elem.Attribute(name);
        // Starts at 0, so a missing attribute returns 0.
        double result = 0;
        if (a != null) BA.TryParse(a.Value, out result);
        return result;
    }

    public static double[] AttributeDs(this XElement elem, string name)
    {
        var a = elem.Attribute(name);
        if (a == null) return Array.Empty<double>();
        // The value is a comma-separated list; for example "1,2.5,3" gives three doubles.
        string[] values = a.Value.Split(',');
        double[] ext = new double[values.Length];
        for (int i = 0; i < values.Length; i++)
        {
            BA.TryParse(values[i], out double d);
            ext[i] = d;
        }
        return ext;
    }

    public static string AttributeS(this XElement elem, string name)
    {
        var a = elem.Attribute(name);
        return a != null ? a.Value : "";
    }

    public static int AttributeN(this XElement elem, string name)
    {
        var a = elem.Attribute(name);
        return a == null ? 0 : a.Value.ToInt();
    }

    public static string ElemValue(this XElement elem, string name)
    {
        var e = elem.Element(name);
        return e != null ? e.Value : "";
    }

    public static bool ElemValueB(this XElement elem, string name) =>
        elem.ElemValue(name) == "true";

    public static double ElemValueD(this XElement elem, string name, int decimals = 3) =>
        elem.ElemValue(name).ToDouble().Round(decimals);

    public static int ElemValueN(this XElement elem, string name) =>
        elem.ElemValue(name).ToInt();

    public static XElement Elem(this XContainer container, string name) => container.Element(name);
}
