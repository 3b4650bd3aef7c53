using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("020_DradetorMonitor.Tests")]
