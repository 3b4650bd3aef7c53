/*
 * Holds a layer's name, color, thickness and material name; thickness starts at 1.0, and the
 * default layer is "0" in white.
 */
namespace Flux;

public class Layer3
{
   public readonly string Name;
   public Color32 	Color;
   public double	Thickness;
	public string	MatlName;

   [Used]
   public Layer3() : this("0", Color32.White) { }

   public 
   Layer3(string name, Color32 color) 
      => (Name, Color, Thickness) = (name, color, 1.0);

   public override string ToString() => "Layer3: " + Name;
}
