/*
 * Reads a WPF Point from an INI key; a blank value gives (0,0).
 */
namespace Dradetor; 

using System.Windows;

public static class INIExtensions {
	public static Point GetP2(this INI ini, string key) 
		{ string s = ini.GetS(key); return s.IsBlank() ? default(Point) : Point.Parse(s); }
	}
