using System.Runtime.CompilerServices;

// The tests reach the DBE package writer (BuildingExplorerExport.DbeFileCreator), which is internal.
[assembly: InternalsVisibleTo("Calbedex.Tests")]
