using CalbeRel.CableTracks;
using selrovel.StringTables;
using System;
using System.Windows;
using System.Windows.Controls;

namespace selrovel
{
    /// <summary>
    /// Lets the user type a start code, fetch that account's senders from LSM and pick one. The
    /// chosen start code, sender name and department are read by the caller after OK.
    /// </summary>
    public partial class LsmSenderWindow : Window
    {
        public string startCode = "";
        public string senderName = "";
        public string senderDepartment = "";

        private CableTracksComms cableTracksLink = new CableTracksComms();

        public LsmSenderWindow(string currentStartCode)
        {
            InitializeComponent();
            drawStrings();

            startCode = currentStartCode;
            txtStartCode.Text = currentStartCode;

            cableTracksLink.setUrl(Properties.Settings.Default.LsmUrl);
            cableTracksLink.addAllSendersEventHandler(new CableTracksComms.AllSendersDelegate(allSendersEventHandler));
        }

        /// <summary>
        /// The list is cleared first, so OK is only possible for a sender of the code just sent.
        /// </summary>
        private void btnGetSenders_Click(object sender, RoutedEventArgs e)
        {
            lbSenders.ItemsSource = null;
            startCode = txtStartCode.Text;
            cableTracksLink.setStartCode(startCode);
            cableTracksLink.getAllSenders();
        }

        /// <summary>
        /// The reply arrives on the request thread, so the list is filled on the window's thread.
        /// </summary>
        private void allSendersEventHandler(AllSenders resp)
        {
            Dispatcher.Invoke(new Action(delegate ()
            {
                if (resp.ResponseCode != ResponseCode.Ok)
                {
                    MessageBox.Show(resp.ResponseCode.ToString(), UiStrings.LsmError, MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                lbSenders.ItemsSource = resp.Senders;
            }));
        }

        private void lbSenders_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            btnOk.IsEnabled = (lbSenders.SelectedItem != null);
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            Sender selected = (Sender)lbSenders.SelectedItem;
            senderName = selected.Name;
            senderDepartment = selected.Department;
            this.DialogResult = true;
        }

        private void drawStrings()
        {
            this.Title = UiStrings.SenderName;
            lblStartCode.Content = UiStrings.StartCode;
            btnGetSenders.Content = UiStrings.Search;
            btnCancel.Content = UiStrings.Close;
        }
    }
}
