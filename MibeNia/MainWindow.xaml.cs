// Start window: creates Details, hands it text and shows it.
using System.Windows;

namespace MibeNia
{
	public partial class MainWindow : Window
	{
		public MainWindow()
		{
			InitializeComponent();
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			var details = new Details();
			details.setDetails("Details");
			details.Show();
		}
	}
}
