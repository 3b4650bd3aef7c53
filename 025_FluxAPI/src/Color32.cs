/*
 * Public read-only colour value that wraps the engine's Flux.Color32. Every channel property and
 * named colour reads from or builds the wrapped value, so converting between the API and engine
 * layers means reading Q or calling the internal constructor.
 */
using mf;

namespace Flux.API;

public readonly struct Color32
{
	/// <summary>
	/// Wrapped engine colour; other wrappers such as Layer2 pass it straight to the engine.
	/// </summary>
	internal readonly Flux.Color32 Q;

	public byte A => Q.A;

	/// <summary>
	/// True for the colour with alpha 0, which stands for "no colour set".
	/// </summary>
	public bool IsNil => Q.IsNil;

	public byte B => Q.B;

	/// <summary>
	/// Each named colour builds a new wrapper around the engine's matching constant on every read.
	/// </summary>
	public static Color32 Black => new Color32(Flux.Color32.Black);

	public static Color32 Blue => new Color32(Flux.Color32.Blue);

	public static Color32 Cyan => new Color32(Flux.Color32.Cyan);

	public static Color32 DarkBlue => new Color32(Flux.Color32.DarkBlue);

	public static Color32 DarkCyan => new Color32(Flux.Color32.DarkCyan);

	public static Color32 DarkGreen => new Color32(Flux.Color32.DarkGreen);

	public static Color32 DarkRed => new Color32(Flux.Color32.DarkRed);

	public static Color32 DarkYellow => new Color32(Flux.Color32.DarkYellow);

	public byte G => Q.G;

	public static Color32 Green => new Color32(Flux.Color32.Green);

	public static Color32 Magenta => new Color32(Flux.Color32.Magenta);

	public static Color32 Nil => new Color32(Flux.Color32.Nil);

	public static Color32 Orange => new Color32(Flux.Color32.Orange);

	public byte R => Q.R;

	public static Color32 Red => new Color32(Flux.Color32.Red);

	public static Color32 Rose => new Color32(Flux.Color32.Rose);

	public static Color32 Transparent => new Color32(Flux.Color32.Transparent);

	public uint Value => Q.Value;

	public static Color32 White => new Color32(Flux.Color32.White);

	public static Color32 Yellow => new Color32(Flux.Color32.Yellow);

	/// <summary>
	/// Wraps an existing engine colour as it is, for use inside this assembly only.
	/// </summary>
	internal Color32(Flux.Color32 q)
	{
		Q = q;
	}

	/// <summary>
	/// No alpha argument; the alpha it gets is decided by the engine constructor.
	/// </summary>
	public Color32(int r, int g, int b)
	{
		Q = new Flux.Color32(r, g, b);
	}

	/// <summary>
	/// Alpha comes first, in the same A, R, G, B order as the engine constructor.
	/// </summary>
	public Color32(int a, int r, int g, int b)
	{
		Q = new Flux.Color32(a, r, g, b);
	}
}
