using System.Runtime.CompilerServices;

// The tests reach the WPF-free internals of the DC2 export (mesh splitting, glyph offsets).
[assembly: InternalsVisibleTo("Calbedex.Tests")]
