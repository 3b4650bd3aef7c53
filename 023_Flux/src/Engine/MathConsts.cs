using System;

namespace Flux;

/// <summary>Angle constants of the trace cutter.</summary>
public static class Consts
{
	public const double _Pi = Math.PI;
	public const double _PiBy2 = Math.PI / 2;
}

/// <summary>Angle constants.</summary>
public static class Constants
{
	public const double Pi = Math.PI;
	public const double PiOver2 = Math.PI / 2;
	public const double PIOver2 = Math.PI / 2;
}

/// <summary>Angle constants.</summary>
public static class Const
{
	public const double PIOver2 = Math.PI / 2;
	public const double PI45 = Math.PI / 4;
}

/// <summary>Angle constants of the punch pattern makers.</summary>
public static class Angles
{
	public const double HalfPI = Math.PI / 2;
	public const double QuarterPI = Math.PI / 4;
}
