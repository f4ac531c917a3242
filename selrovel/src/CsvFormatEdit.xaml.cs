using CalbeRel.Locators;
using selrovel.StringTables;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Data.SqlClient;

namespace selrovel
{
    /// <summary>
    /// Interaction logic for CsvFormatEdit.xaml
    /// </summary>
    public partial class CsvFormatEdit : Window
    {
        /// <summary>
        /// The left grids show the full field list and the right grids show the format being
        /// edited; both right grids stay bound to customFieldList's own lists.
        /// </summary>
        public CsvFormatEdit()
        {       
            InitializeComponent();
            drawStrings();
            displayCsvFormatList();

            //read a default format and load it into the create a new format pane
            fullFieldList = LocatorFileFieldList.getFullFieldList();
            datagridFullHeaderFieldList.ItemsSource = fullFieldList.headerFields;
            datagridFullBodyFieldList.ItemsSource = fullFieldList.bodyFields;

            // Its field lists are refreshed by hand with Items.Refresh after every change, because
            // the grids do not pick up list changes on their own here.
            customFieldList = new CustomCsvFormat();  //generate a blank custom format list
            datagridCustomHeaderFieldList.ItemsSource = customFieldList.headerFields;
            datagridCustomBodyFieldList.ItemsSource = customFieldList.bodyFields;
            textSeparator.Text = customFieldList.separator;
            

        }

        private void displayCsvFormatList()
        {
            string[] formatList = CustomCsv.getCustomCsvFormats();      //retrieve the list of available custom format descriptions from the disk
            lbCustomFormatList.Items.Clear();                           //make space for the new listing in the format list box
            foreach (string formatName in formatList)                   //for each format name read off  the disk
            {
                lbCustomFormatList.Items.Add(formatName);               //add it as a line to be displayed
            }

        }

        /// <summary>
        /// The Edit tab is only reachable while a format is selected. Forcing index 0 raises this
        /// event again, and that pass gets through the check because tab 0 is selected.
        /// </summary>
        private void tabcontrolCsvFormat_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if((lbCustomFormatList.SelectedIndex == -1) && (tabcontrolCsvFormat.SelectedIndex == 1))
            {
                tabcontrolCsvFormat.SelectedIndex = 0;
                MessageBox.Show(UiStrings.SelectFormatFile, UiStrings.Error, MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            try
            {
                // UpdateLayout makes sure the columns exist before the Name column is locked, so
                // that only labels can be edited. Any failure here is ignored.
                datagridCustomHeaderFieldList.UpdateLayout();
                (datagridCustomHeaderFieldList.Columns[0]).IsReadOnly = true;
                


                datagridCustomBodyFieldList.UpdateLayout();
                (datagridCustomBodyFieldList.Columns[0]).IsReadOnly = true;
            }
            catch(Exception)
            { }
        }

        private void lbCustomFormatList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            tabcontrolCsvFormat.SelectedIndex = 1;  //move to the table editing tab
        }

        /// <summary>
        /// This handler is shared by the four arrow buttons and the double-clicks on all four
        /// grids. The sender alone decides whether a field is added or removed, and in which
        /// section.
        /// </summary>
        private void btnAmmendField_Click(object sender, RoutedEventArgs e)
        {
            
            // The selections are read before any CancelEdit or Refresh, so later refreshes cannot
            // change which row is used.
            int selectedHeaderFullFIeld = datagridFullHeaderFieldList.SelectedIndex;
            int selectedHeaderCustomFIeld = datagridCustomHeaderFieldList.SelectedIndex;
            int selectedBodyFullFIeld = datagridFullBodyFieldList.SelectedIndex;
            int selectedBodyCustomFIeld = datagridCustomBodyFieldList.SelectedIndex;

           //as we need a workaround as we cannot use the WPF for display refresh, we have to manually refresh...
           
            try
            {
                if ((sender == btnAddHeaderField) || (sender == datagridFullHeaderFieldList))                //add a field from the full field array
                  {

                     if (selectedHeaderFullFIeld < 0) return;        //if nothing selected then return
                     // When the editable grid shows its new-row placeholder, Items.Count is one
                     // more than the field count. Count - 1 then equals the list length, so the
                     // field is appended; for example, 3 fields give 4 items and an insert at 3.
                     if (selectedHeaderCustomFIeld < 0) selectedHeaderCustomFIeld = datagridCustomHeaderFieldList.Items.Count - 1;
                                                                     //if nothing is selected in the custom format we will asume they want hte field appended to the end of the list
                     datagridCustomHeaderFieldList.CancelEdit();
                     datagridCustomHeaderFieldList.Items.Refresh();


                     customFieldList.headerFields.Insert(selectedHeaderCustomFIeld, (CustomField)datagridFullHeaderFieldList.SelectedItem); //Add the selected field to the header fields list
                     datagridCustomHeaderFieldList.Items.Refresh();
                     formatNeedsSaving = true;

                  }
                  // Double-clicking a row in the custom grid removes that field.
                  if ((sender == btnRemoveHeaderField) || (sender == datagridCustomHeaderFieldList))          //remove a field from the custom field array
                  {
                      if (selectedHeaderCustomFIeld < 0) return;  //if nothing selected then return

                      datagridCustomHeaderFieldList.CancelEdit();
                      datagridCustomHeaderFieldList.Items.Refresh();

                      customFieldList.headerFields.RemoveAt(selectedHeaderCustomFIeld);          //remove it
                      datagridCustomHeaderFieldList.Items.Refresh();
                      formatNeedsSaving = true;
                  }


                  if ((sender == btnAddBodyField) || (sender == datagridFullBodyFieldList))                //add a field from the full field array
                  {
                      if (selectedBodyFullFIeld < 0) return;        //if nothing selected then return
                      // Same placeholder arithmetic as for the header: Count - 1 appends to the
                      // end of the body list.
                      if (selectedBodyCustomFIeld < 0) selectedBodyCustomFIeld = datagridCustomBodyFieldList.Items.Count - 1;
                      //if nothing is selected in the custom format we will asume they want hte field appended to the end of the list

                      datagridCustomBodyFieldList.CancelEdit();
                      datagridCustomBodyFieldList.Items.Refresh();

                      customFieldList.bodyFields.Insert(selectedBodyCustomFIeld, (CustomField)datagridFullBodyFieldList.SelectedItem); //Add the selected field to the body fields list
                      datagridCustomBodyFieldList.Items.Refresh();
                      formatNeedsSaving = true;

                  }
                  if ((sender == btnRemoveBodyField) || (sender == datagridCustomBodyFieldList))          //remove a field from the custom field array
                  {
                      if (selectedBodyCustomFIeld < 0) return;  //if nothing selected then return
                      datagridCustomBodyFieldList.CancelEdit();
                     datagridCustomBodyFieldList.Items.Refresh();
                      
                      customFieldList.bodyFields.RemoveAt(selectedBodyCustomFIeld);        //remove it

                      datagridCustomBodyFieldList.Items.Refresh();
                      
                      formatNeedsSaving = true;
                  }
            }
            catch { }




        }

        private void datagridCustom_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Label edits typed into the grid count as changes even though no button was used.
            formatNeedsSaving = true;       //set the flag to force a save even if none of the buttons have been pressed      
        }

        //contains the full list of fields as defined on the Hardware Agnostic LocatorExp format

        private CustomCsvFormat fullFieldList;
        private CustomCsvFormat customFieldList;
        private bool formatNeedsSaving = false;


        /// <summary>
        /// The separator is taken from the text box only at save time, so a separator that
        /// differs from the format's counts as a change to save. A failed write is reported.
        /// </summary>
        private void saveFormat(string formatName)
        {
            customFieldList.separator = textSeparator.Text;
            if (CustomCsv.writeCustomCsvFormat(formatName, customFieldList) != CustomCsv.Result.Ok)
            {
                MessageBox.Show(UiStrings.ErrorWriting, UiStrings.Error, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            formatNeedsSaving = false;
        }

        //if the format has been modified then ask the user to save it or forget about the modification
        
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            if (lbCustomFormatList.SelectedIndex < 0)       //if a file was not selected
            {
                MessageBox.Show(UiStrings.SelectFormatFile,
                    UiStrings.Save, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }
            // Only Yes saves; No and Cancel both leave the file and the flag as they are.
            if(MessageBox.Show(string.Format(UiStrings.SaveFormat, lbCustomFormatList.SelectedItem),
                    UiStrings.Save, MessageBoxButton.YesNoCancel, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                saveFormat((string)lbCustomFormatList.SelectedItem);
            }


        }
        /// <summary>
        /// This runs on every selection change, including the ones caused when the list is rebuilt
        /// or when the old selection is restored.
        /// </summary>
        private void lbCustomFormatList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            //if the existing format has been changed then ask to save, discard or return to old format selection
            if (formatNeedsSaving || (textSeparator.Text != customFieldList.separator))
            {
                if ((e.RemovedItems.Count > 0) && (e.RemovedItems[0] == lbCustomFormatList.SelectedValue))   //if the changes were committed on return then don't ask
                {
                    return; //if a new event was double clicked ignore and continue
                }

                if( (e.RemovedItems.Count > 0) && (e.RemovedItems[0] != lbCustomFormatList.SelectedValue))    //if we have a valid previously selected item before
                {
                    MessageBoxResult saveCurrentSettings = MessageBox.Show(string.Format(UiStrings.SaveFormat, e.RemovedItems[0]),
                    UiStrings.Save, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                    if (saveCurrentSettings == MessageBoxResult.Cancel)
                    {
                        // The previous item is put back with this handler detached, so it neither
                        // asks again nor reloads, and the edits are kept in memory.
                        lbCustomFormatList.SelectionChanged -= lbCustomFormatList_SelectionChanged;
                        lbCustomFormatList.SelectedValue = e.RemovedItems[0];
                        lbCustomFormatList.SelectionChanged += lbCustomFormatList_SelectionChanged;
                        return;
                    }
                    else if (saveCurrentSettings == MessageBoxResult.No)
                    {
                        // After No, the reload below replaces the unsaved edits with the newly
                        // chosen file.
                        formatNeedsSaving = false;
                    }
                    else if (saveCurrentSettings == MessageBoxResult.Yes)
                    {
                        //if we want to save the selected format
                        saveFormat((string)e.RemovedItems[0]);
                    }
                }
            }
           

            if (lbCustomFormatList.SelectedIndex >= 0)          //if we have selected the format properly
            {

               
                // A file that does not read is reported and shows no fields, so the previous
                // format's fields are never shown or saved under its name.
                if (CustomCsv.readCustomCsvFormat((string)lbCustomFormatList.SelectedItem, ref customFieldList) != CustomCsv.Result.Ok)
                {
                    MessageBox.Show(UiStrings.FailedReadFormat, UiStrings.Error, MessageBoxButton.OK, MessageBoxImage.Error);
                    customFieldList.headerFields.Clear();
                    customFieldList.bodyFields.Clear();
                }
                datagridCustomHeaderFieldList.Items.Refresh();
                datagridCustomBodyFieldList.Items.Refresh();
                textSeparator.Text = customFieldList.separator;                             //load separator on the display
            }
        }

        private void btnCreateFormat_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // An empty name is ignored. An existing format with the same name is overwritten
                // by an empty one, because StreamWriter replaces the file.
                if (textCreateFormatName.Text.Length > 0)
                {
                    CustomCsvFormat newFormat = new CustomCsvFormat();
                    if (CustomCsv.writeCustomCsvFormat(textCreateFormatName.Text, newFormat) != CustomCsv.Result.Ok)
                    {
                        MessageBox.Show(UiStrings.ErrorWriting, UiStrings.Error, MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    displayCsvFormatList();

                }
            }
            catch
            {
            }
            
        }

        private void btnDeleteFormat_Click(object sender, RoutedEventArgs e)
        {
            if (lbCustomFormatList.SelectedIndex < 0)
            {
                MessageBox.Show(UiStrings.SelectFormatFile,
                    UiStrings.Delete, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }
            if (MessageBox.Show(string.Format(UiStrings.DeleteFormat, lbCustomFormatList.SelectedItem),
                    "Delete", MessageBoxButton.YesNoCancel, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // Once the list is rebuilt, nothing is selected, so the Edit tab is blocked again.
                CustomCsv.deleteCustomCsvFormat((string)lbCustomFormatList.SelectedItem);
                displayCsvFormatList();
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (formatNeedsSaving || (textSeparator.Text != customFieldList.separator))
            {
                // No closes the window without saving; only Cancel keeps it open.
                MessageBoxResult saveCurrentSettings = MessageBox.Show(string.Format(UiStrings.SaveFormat, lbCustomFormatList.SelectedItem),
                UiStrings.Save, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (saveCurrentSettings == MessageBoxResult.Cancel)
                {
                    e.Cancel = true;
                    return;
                }
                else if (saveCurrentSettings == MessageBoxResult.Yes)
                {
                    //if we want to save the selected format
                    saveFormat((string)lbCustomFormatList.SelectedItem);
                }

            }
        }

        private void drawStrings()
        {
            lblSeparator.Content = UiStrings.Separator;
            btnDeleteFormat.Content = UiStrings.DeleteSelected;
            btnCreateFormat.Content = UiStrings.Create; 
            btnSave.Content = UiStrings.Save;
            btnCancel.Content = UiStrings.Close;
            tabSelect.Header = UiStrings.Select;
            tabEdit.Header = UiStrings.Edit;
        }
    }
    
}
