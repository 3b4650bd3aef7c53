/*
 * Turns string keys into display text through a dictionary built on first use. XL and EnglishName
 * do the same lookup, and a key with no entry comes back unchanged.
 */
using System.IO;

namespace Excel.Cmd;

/// <summary>
/// Handles Multi Language support
/// </summary>
public static class XLator
{
    static Dictionary<string, string>? sEnglishNames;

    public static string XL(this string name) => EnglishName(name);
    
    public static string EnglishName(this string key)
    {
	    // Keys are compared case-sensitively with the default comparer. Entries with {0} and {1}
	    // are format patterns and are returned unfilled.
	    sEnglishNames ??= new()
	    {
		    // grill common fields
		    ["PartName"] = @"Part name",
		    ["Qty"] = @"Quantity",
		    ["DueDate"] = @"Due date",
		    ["Priority"] = @"Priority",
		    ["Material"] = @"Material",
		    ["Thickness"] = @"Thickness",
		    ["Customer"] = @"Customer",
		    ["PartOrder"] = @"Part Order",
		    
		    // mapping
		    
		    ["Str.DialogHeader"] = @"Spreadsheet Mapping",
		    ["Str.MapName"] = @"Name",
		    ["Str.DradetorFields"] = @"Fennoza fields",
		    ["Str.Spreadsheet"] = @"Spreadsheet",
		    ["Str.FilePath"] = @"File",
		    ["Str.MapView"] = @"Mapping preview",
		    ["Str.Warning"] = @"Warning",
		    
		    ["Str.NewMappingPrompt"] = @"Fennoza doesn't know yet how to read this spreadsheet. Please click" +
		                               " Fennoza field from the left list followed by the Spreadsheet cell from the" +
		                               " right to teach Fennoza how to read it.",
		    
		    ["Btn.Save"] = @"Save",
		    ["Btn.Cancel"] = @"Cancel",
		    ["Err.MappingUnresolved"] = @"Mapping couldn't be resolved",
		    ["Err.ConfigUpdateFailure"] = @"Config update failed",
		    ["Err.InvalidOrDamagedData"] = @"The file data is invalid",
		    ["Warn.IncompleteMapFields"] = @"Some of the required fields not mapped",
		    ["Warn.MultipleMapping"] = @"{0} is already mapped to {1}",
		    ["Warn.ConfigExists"] = @"Mapping config with name '{0}' already exists in Fennoza",
		    ["ToolTip.IgnoreThickness"] = "The raw-material combines both material + thickness so if the spreadsheet contains \nthe raw-material value then thickness mapping can be ignored",
		    ["ToolTip.UnMapSelection"] = @"double click to unmap the selection",
		};
	    
	    // "Qty" gives "Quantity", but "qty" or an unknown key is returned as is. The caller
	    // therefore always gets text, never null.
	    return sEnglishNames.TryGetValue(key, out var v) ? v : key;
    }
}
