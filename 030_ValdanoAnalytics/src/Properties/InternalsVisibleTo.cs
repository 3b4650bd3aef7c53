using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("030_ValdanoAnalytics.Tests")]
