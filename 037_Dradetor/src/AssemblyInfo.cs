// The tests reach the program's internal classes (its admin commands and start).
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("037_Dradetor.Tests")]
