using System.Runtime.CompilerServices;

// The upload and comments programs use the library's internal members (Configurations, UV, comments).
[assembly: InternalsVisibleTo("Tekla2019.Upload")]
[assembly: InternalsVisibleTo("TeklaComments")]
[assembly: InternalsVisibleTo("Calbedex.Tests")]
