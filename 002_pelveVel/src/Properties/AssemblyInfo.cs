using System.Windows;

// Default control styles (BallonToolTip) live in Themes/Generic.xaml of this assembly.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

// The tests reach the program's internal models (ExportGPSViewModel, AppDataModel, AppUtils).
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("pelveVel.Tests")]
