/*
 * Lets API callers list, add, remove and edit sheet stock; static members act on the shared sheet
 * list, and StartEditing and StopEditing pass through to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dradetor;

namespace Dradetor.API {

/// <summary>
/// Thin wrapper over a Dradetor.Sheet; every property reads or writes the wrapped sheet directly,
/// so changes show up in the underlying sheet list.
/// </summary>
public class Sheet {
readonly Dradetor.Sheet Q;
internal Sheet(Dradetor.Sheet sheet) => Q = sheet;
/// <summary>
/// A null sheet maps to null rather than to a wrapper around nothing.
/// </summary>
internal static Sheet Wrap(Dradetor.Sheet sheet) => sheet is null ? null : new Sheet(sheet);

/// <summary>
/// Takes material, thickness and raw-material name from rm; only Grain, Qty, Desc and Comments can
/// be changed afterwards through this wrapper.
/// </summary>
public Sheet(RawMaterial rm, float width, float height, int qty)
  : this(new Dradetor.Sheet() {
      Material = rm.Material, Thickness = rm.Thickness, RM = rm.Name,
      Width = width, Height = height, Qty = qty
  }) { }

public static IEnumerable<Sheet> All => Dradetor.Sheet.GetAll().Select(Wrap);

public static void Add(Sheet sheet) => Dradetor.Sheet.All.Add(sheet.Q);

public static bool Remove(Sheet sh) => Dradetor.Sheet.All.Remove(sh.Q);

public static bool StartEditing() => Dradetor.Sheet.StartEditing();

/// <summary>
/// Errors on stopping resurface as APIException with only the message, so the original exception
/// type and stack trace are lost.
/// </summary>
public static void StopEditing() { try { Dradetor.Sheet.StopEditing(true); } catch(Exception e) { throw new APIException(e.Message); }}

public Id ID => Q.ID;

public string Material => Q.Material;

public string RM => Q.RM;

public float Thickness => Q.Thickness;

public EGrain Grain { get => Q.Grain; set => Q.Grain = value; }

public float Width => Q.Width;

public float Height => Q.Height;

public int Qty { get => Q.Qty; set => Q.Qty = value; }

public string Desc { get => Q.Desc; set => Q.Desc = value; }

public string Comments { get => Q.Comments; set => Q.Comments = value; }

} // Sheet

} // Dradetor.API
