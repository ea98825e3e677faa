/*
 * Shows the About dialog bound to a HelpAboutViewModel. Hyperlinks open their URI through the
 * shell, OK closes the window, and Help finds a localized PDF guide in the Doc folder under the
 * application base directory, then opens it or shows an error naming the guide.
 */
using System;
using System.IO;
using System.Globalization;
using System.Windows;
using System.Windows.Navigation;
using System.Diagnostics;
using ObreLin;

using local = pelveVel;

namespace pelveVel.View
{
	/// <summary>
	/// HelpAbout.xaml 互動邏輯
	/// </summary>
    public partial class HelpAbout : Window
	{
        public HelpAbout ()
		{
			this.InitializeComponent();
			this.DataContext = new local.ViewModel.HelpAboutViewModel();
			this.Loaded += OnLoaded;
		}

		private void OnLoaded (object sender, RoutedEventArgs e)
		{
			this.ResizeMode = ResizeMode.NoResize;
		}

		private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
		{
			Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
			e.Handled = true;
		}

		private void OkBtn_Click(object sender, RoutedEventArgs e)
		{
			Log.D("DEVLOG", "[ACTION] --> HelpAbout::OkBtn_Click()");
			this.Close();
		}

		private void HelpBtn_Click(object sender, RoutedEventArgs e)
		{
			Log.D("DEVLOG", "[ACTION] --> HelpAbout::HelpBtn_Click()");
			string pdf_name = "Help.pdf";
			string help_file;

			CultureInfo ci = App.Current.Culture;
			string doc_pth = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"Doc");
			// Lookup goes from the full culture name to the two-letter language to English. For
			// culture zh-TW it tries pelvevel_guide-zh-TW.pdf, then pelvevel_guide-zh.pdf, then
			// pelvevel_guide-en.pdf.
			pdf_name = "pelvevel_guide-" + ci.Name + ".pdf";
			help_file = Path.Combine(doc_pth, pdf_name);
			if (!File.Exists(help_file)) {
				pdf_name = "pelvevel_guide-" + ci.TwoLetterISOLanguageName + ".pdf";
				help_file = Path.Combine(doc_pth, pdf_name);
				if (!File.Exists(help_file)) {
					// The English guide is used without an existence check, so if it is absent the
					// failure surfaces in the catch below.
					pdf_name = "pelvevel_guide-en.pdf";
					help_file = Path.Combine(doc_pth, pdf_name);
				}
			}
			try {
				System.Diagnostics.Process.Start(help_file);
				this.Close();
			}
			catch {
                string msgTitle = App.L10String("btnHelpContent");
                string msgBody = App.L10String("msgHelpNotFound");
				// The error shows the file name, not the full path.
				MessageBox.Show(string.Format(msgBody, pdf_name), msgTitle,
					MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}
	}
}
