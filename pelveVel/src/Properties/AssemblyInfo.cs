// The tests reach the program's internal classes.
// (No WPF attribute may stand at assembly level: under Mono it breaks the friend-assembly check.)
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("pelveVel.Tests")]
