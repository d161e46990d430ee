// The tests (tests/) reach the program's internal types.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Tests")]
