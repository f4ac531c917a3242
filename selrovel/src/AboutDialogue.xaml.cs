/*
 * Shows the About window, with its title and close-button text taken from the string tables; the
 * close button closes it.
 */
using System.Windows;
using System.Windows.Controls;

namespace selrovel
{
    /// <summary>
    /// Interaction logic for AboutDialogue.xaml
    /// </summary>
    public partial class AboutDialogue : Window
    {
        public AboutDialogue()
        {
            InitializeComponent();
            // The labels are set after InitializeComponent, once btnClose exists.
            drawStrings();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        void drawStrings()
        {
            this.Title = StringTables.UiStrings.About;
            btnClose.Content = StringTables.UiStrings.Close;
        }

    }
}
