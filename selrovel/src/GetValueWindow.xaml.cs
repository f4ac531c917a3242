/*
 * Asks the user for one text value. The caller fills windowTitle, description and value before
 * showing the window, Window_Loaded copies them into the controls, and OK copies the edited text
 * back and sets DialogResult to true.
 */
using System.Windows;
using System.Windows.Controls;

namespace selrovel
{
    /// <summary>
    /// Interaction logic for GetValueWindow.xaml
    /// </summary>
    public partial class GetValueWindow : Window
    {
        public string windowTitle = "";
        public string description = "";
        public string value = "";

        public GetValueWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.Title = windowTitle;
            lblDescription.Content = description;
            txtValue.Text = value;
            txtValue.Focus();
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // value changes only here, so closing the window any other way keeps the caller's
            // text.
            value = txtValue.Text;
            this.DialogResult = true;
            this.Close();
        }
    }
}
