using System.Runtime.CompilerServices;

// The desktop application (Flux.exe) uses the engine's internal members.
[assembly: InternalsVisibleTo("Flux")]
