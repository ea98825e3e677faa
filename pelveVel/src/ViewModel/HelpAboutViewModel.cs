using System.Reflection;

namespace pelveVel.ViewModel
{
    /// <summary>
    /// Data context of the Help/About window: the program's name and version.
    /// </summary>
    public class HelpAboutViewModel : ViewModelBase
    {
        public string ProductName => Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyProductAttribute>()?.Product;

        public string VersionInfo => $"{App.L10String("dlgHelpVersion")} {Assembly.GetExecutingAssembly().GetName().Version}";
    }
}
