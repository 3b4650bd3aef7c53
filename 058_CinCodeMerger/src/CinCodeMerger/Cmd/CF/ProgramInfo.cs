/*
 * Immutable record holding one program's file, job, copies, shelf and sheet.
 */
using Flux.API;

namespace CinCodeMerger.Cmd.CF;

internal record ProgramInfo(
	string NCFile
	, string Name
	, string JobNumber
	, int Copies
	, string Shelf
	, (string Type, Size2 Size) ShtProps);
