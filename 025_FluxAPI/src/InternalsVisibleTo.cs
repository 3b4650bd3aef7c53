using System.Runtime.CompilerServices;

// The desktop application (Flux.exe) uses the API's internal members.
[assembly: InternalsVisibleTo("Flux")]
