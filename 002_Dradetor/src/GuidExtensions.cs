/*
 * Guid helpers: an empty test and a 32-digit hex string without hyphens.
 */
using System;

namespace Dradetor;

public static class GuidExtensions
{
	public static bool IsEmpty(this Guid guid) => guid == Guid.Empty;
	public static string ToS(this Guid guid) => guid.ToString("n");
}
