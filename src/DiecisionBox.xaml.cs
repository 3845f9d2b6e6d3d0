/*
 * Two-choice modal window: each button handler sets DialogResult to true or false, which
 * ShowDialog returns to the caller, and closes the window.
 */
using System.Windows;
using System.Windows.Controls;

namespace TranSec
{
    public partial class DiecisionBox : Window
    {
        #region Constructors

        public DiecisionBox()
        {
            InitializeComponent();
        }

        #endregion Constructors

        #region Methods

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult throws unless the window was opened with ShowDialog.
            DialogResult = true;
            Close();
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        #endregion Methods
    }
}
