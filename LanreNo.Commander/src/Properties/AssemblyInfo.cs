using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("LanreNo.Commander.Tests")]
