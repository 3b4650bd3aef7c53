/*
 * Comparison helpers: case-insensitive string equality, equality of doubles within 1e-6, a looser
 * 0.001 tolerance used for thickness, and a null-or-empty test. For example, 2.0005.EqThk(2.0) is
 * true.
 */
#pragma warning disable CA1416

using System;
using MetaCAMLib;
using Flux.API;
using Dradetor.API;
using Dradetor.Tools;

#nullable enable
static class Extensions
{
   private const double Epsilon = 1e-06;
   private const double Delta = 0.001;

   public static bool EqualIC( this string a, string b )
      => string.Equals( a, b, StringComparison.OrdinalIgnoreCase );

   public static bool Eq( this double a, double b ) => Math.Abs( a - b ) < Epsilon;
   public static bool EqThk( this double a, double b ) => Math.Abs( a - b ) < Delta;
   public static bool IsBlank( this string s ) => string.IsNullOrEmpty( s );
}
