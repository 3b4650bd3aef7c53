/*
 * Provides extension helpers for tool enums. ToS maps a finish to its suffix, clamping values
 * outside the table to its first or last entry. Mirror swaps left and right ears and returns any
 * other kind unchanged.
 */
using System;
using System.Text.Json.Serialization;
using System.Diagnostics.CodeAnalysis;

namespace Flux
{
	public static class BToolEFinishExtensions
	{
		public static string ToS(this BTool.EFinish finish) => BTool.FinishSuffix[Math.Clamp((int)finish, 0, BTool.FinishSuffix.Length - 1)];
	}
	public static class BToolEPieceExtensions
	{
		public static bool IsEar(this BTool.EPiece kind) => kind == BTool.EPiece.LeftEar || kind == BTool.EPiece.RightEar;
		public static BTool.EPiece Mirror(this BTool.EPiece kind) => kind switch
        {
            BTool.EPiece.LeftEar => BTool.EPiece.RightEar,
            BTool.EPiece.RightEar => BTool.EPiece.LeftEar,
            _ => kind
        };
    }
}
