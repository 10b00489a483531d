/*
 * Code-behind for a view whose txtDetails text box shows a details string passed in by the caller.
 */
using System.Windows;

namespace MibeNia
{
    /// <summary>
    /// Interaction logic for Details.xaml
    /// </summary>
    public partial class Details
    {

        public Details()
        {
            InitializeComponent();
        }



        public void setDetails(string details)
        {
            // Replaces any text shown before rather than appending to it.
            this.txtDetails.Text = details;
        }

    }
}
