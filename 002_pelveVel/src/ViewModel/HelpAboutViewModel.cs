namespace pelveVel.ViewModel
{
    /// <summary>
    /// Data context of the Help/About window; the window binds nothing of its own yet.
    /// </summary>
    public class HelpAboutViewModel : ViewModelBase
    {
    }
}
