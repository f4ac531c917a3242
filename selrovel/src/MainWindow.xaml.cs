using CalbeRel.CableTracks;
using CalbeRel.LocatorCommunications;
using CalbeRel.Locators;
using selrovel.Data;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace selrovel
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
	{
		// App settings
		private const string APPNAME = "lcvu";

		// Used to handle asynchronous comms with a locator
		public delegate void BluetoothConnectDelegate(string serial);

		// Communications layer objects
		private BluetoothLocatorManager bluetoothManager;
		private DispatcherTimer timerComms;
		
		// Locator being controlled
		private Locator currentLocator = new IseriesLocator();
		private string currentLocatorName = "";
		private string logFileDestination = "";

		// App folder to temporarily store database files imported
		private string queueFileFolder = "";

        // Help file key/value pairs
        private Dictionary<string, string> helpFileDictionary = new Dictionary<string, string>();

		// Connection
		private DispatcherTimer timerConnect;
		private bool connectionInProgress = false;

        // List separator
        private string windowsListSeparator = ",";

		private enum LocatorConnectionOp
		{
			Start,
			Stop,
			Expired
		};

        private bool updateFleetList = false;

        // Background thread for importing files to database
        private bool importInProgress = false;
        private bool refreshFleetTree = false;
        private DispatcherTimer timerWorker;

        // Used to remember last upload id
        private int lastProcessId = 0;

		// Used for cabletracks communication and to remember sender settings
		private CableTracksComms cableTracksLink = new CableTracksComms();
		private bool cableTracksHandlersAdded = false;
		private FrequencyCode lsmFrequencyCode;

        // Used for reading comms packets
        private string commsDebugFileName = "";

		/// <summary>
		/// Constructor for main window
		/// </summary>
		public MainWindow()
		{
			InitializeComponent();

            // Upgrade() pulls user settings forward from an earlier install; the flag is cleared
            // and saved so this runs only once per new settings version.
            MainWindow.checkForSettingsUpgrade();

            // Captured before the thread culture is touched below, so exported CSV files use the
            // list separator of the user's Windows region.
            windowsListSeparator = CultureInfo.CurrentCulture.TextInfo.ListSeparator;

            Thread.CurrentThread.CurrentCulture.ClearCachedData();
            // The UI culture is forced to match the formatting culture, so the resource lookups
            // below pick the regional string table.
            Thread.CurrentThread.CurrentUICulture = Thread.CurrentThread.CurrentCulture;
            // The first resource lookup is done inside a try so a missing or broken satellite
            // resource does not stop start-up.
            try { StringTables.UiStrings.ResourceManager.GetString("str01"); }
            catch { }

            // This must run before the database check and the logger calls below, because it sets
            // the database, queue and log paths they use.
            setupAppDataStorage();

            // Open the local database file and check for schema
            if (!DataInterface.checkDatabase())
            {
                // Start-up carries on after this message, so later database calls can still fail
                // on their own.
                MessageBox.Show(StringTables.UiStrings.FailedReadDb, StringTables.UiStrings.Error, MessageBoxButton.OK, MessageBoxImage.Error);
            }

			ErrorLogger.log("MainWindow", ErrorLogger.LogType.Information, "Program starting");

			// initialise controls from stored settings
			initFromApplicationSettings();

            // Populate the name list from the fleet table (if any names present)
            PopulateFleetLocatorList();

            // populate help items
            populateHelpMenu();

            // Ensure iseries side bar and tabs are hidden
            gridIseriesLiveData.Visibility = Visibility.Hidden;
            // These panels stay hidden until locatorGotIdentity reports a connected locator, and
            // locatorDisconnected hides them again.
            spIseriesDownloadStatus.Visibility = Visibility.Hidden;
            spIseriesDownloadActions.Visibility = Visibility.Hidden;
            gridIseriesDownload.Visibility = Visibility.Hidden;
            spLocViewData.Visibility = Visibility.Hidden;

            // Ensure correct locator connection
            highlightConnectedLocator();

			// Worker thread to periodically check the queue folder and move files to the database
            Thread workerThread = new Thread(workerDbImporter) { IsBackground = true };
            // The importer polls the queue folder in an endless loop. As a background thread it
            // does not keep the process alive after the window closes.
            workerThread.Start(queueFileFolder);

            // Timer to refresh the fleet list after imports
            timerWorker = new DispatcherTimer();
            // The worker thread cannot touch WPF controls, so it only sets refreshFleetTree. This
            // UI-thread timer rebuilds the tree once a second when that flag is set.
            timerWorker.Tick += new EventHandler(timerWorkerTick);
            timerWorker.Interval = new TimeSpan(0, 0, 1);
            timerWorker.Start();

			// Comms layer set up
			SetUpBluetoothLocatorComms();
			// Bluetooth set-up comes before web set-up. Any failure in SetUpBluetoothLocatorComms
			// is shown to the user and start-up then continues.
			SetUpWebComms();
		}

        /// <summary>
        ///  Import any settings from previous CDL software release
        /// </summary>
        private static void checkForSettingsUpgrade()
        {
            if (Properties.Settings.Default.CdlUpgradeRequired)
            {
                Properties.Settings.Default.Upgrade();
                Properties.Settings.Default.CdlUpgradeRequired = false;
                Properties.Settings.Default.Save();
            }
        }

		/// <summary>
		/// Take care of folders needed by selrovel
		/// </summary>
		private void setupAppDataStorage()
		{
            string localAppDataPath = System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            logFileDestination = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\LOGiCAT\\LogFiles\\";
            // CreateDirectory does nothing when the folder already exists, so each of these calls
            // is safe on every start.
            Directory.CreateDirectory(logFileDestination);
            txtConfigCsvLocation.Text = logFileDestination;

			// database
			string pathDb = Path.Combine(localAppDataPath, MainWindow.APPNAME, "db");
			Directory.CreateDirectory(pathDb);
			// The database path has to be set before DataInterface.checkDatabase runs in the
			// constructor.
			DataInterface.setDatabasePath(pathDb);
			txtConfigDbLocation.Text = DataInterface.getDatabaseFileName();

			// database import queue
			string pathQueue = Path.Combine(localAppDataPath, MainWindow.APPNAME, "dbqueue");
			Directory.CreateDirectory(pathQueue);
			queueFileFolder = pathQueue;
			// QueueFile.write, called from locatorGotFile, puts its text files here;
			// workerDbImporter receives this same path.
			QueueFile.setPath(pathQueue);

			// logs
			string pathLogs = Path.Combine(localAppDataPath, MainWindow.APPNAME, "log");
			Directory.CreateDirectory(pathLogs);
			ErrorLogger.setLogPath(pathLogs);

			// csv formats
			string pathCsv = Path.Combine(localAppDataPath, MainWindow.APPNAME, "csvfmt");
			Directory.CreateDirectory(pathCsv);
			CustomCsv.setFormatPath(pathCsv);

			// debug
			string pathDebug = Path.Combine(localAppDataPath, MainWindow.APPNAME, "debug");
			Directory.CreateDirectory(pathDebug);
            if (Properties.Settings.Default.DebugComms)
            {
                // Left empty when comms debugging is off; the value is later passed to
                // currentLocator.setCommsDebugFileName.
                commsDebugFileName = Path.Combine(pathDebug, "comms_debug.txt");
            }
		}

		/// <summary>
		/// Populate the application controls with saved  settings
		/// </summary>
		private void initFromApplicationSettings()
		{
			// Window placement
			if ( Properties.Settings.Default.WindowMaximised )
			{
				this.WindowState = WindowState.Maximized;
			}

			// The saved size and position are applied even when the window is maximised, so they
			// become the restore bounds.
			this.Height = Properties.Settings.Default.WindowHeight;
			this.Width = Properties.Settings.Default.WindowWidth;
			this.Left = Properties.Settings.Default.WindowLeft;
			this.Top = Properties.Settings.Default.WindowTop;

            // Transfer variables
			tbTransferredBy.Text = Properties.Settings.Default.TransferredBy;
		
            // LSM
			chkLsmEnableUse.IsChecked = Properties.Settings.Default.LsmEnableUse;
			spLsm.IsEnabled = Properties.Settings.Default.LsmEnableUse;
			menuitemTransferToLSM.IsEnabled = Properties.Settings.Default.LsmEnableUse;
			
			txtStartCode.Text = Properties.Settings.Default.LsmStartCode;
			// The LSM sender identity is shown read-only here; it can only be changed through
			// btnChangeLsmSender_Click.
			txtSenderName.Text = Properties.Settings.Default.LsmSenderName;
			txtSenderDepartment.Text = Properties.Settings.Default.LsmSenderDepartment;
			
			txtUserName.Text = Properties.Settings.Default.LsmUserName;
			
			// Report default values
			populateReportTabIncRep();
			// These need the report controls to exist, which is why they run after
			// InitializeComponent.
			populateReportTabLatRep();
			populateReportTabSumRep();

            // Comms
            chkUnpairBluetooth.IsChecked = Properties.Settings.Default.UnpairBluetoothLocators;

            // Language
            DisplaySupportedLanguages();
		}

		/// <summary>
		/// Save app values on exit
		/// </summary>
		private void saveApplicationSettings()
		{
            // Window placement
			if ( WindowState == WindowState.Maximized )
			{
				Properties.Settings.Default.WindowMaximised = true;
			} else
			{
				Properties.Settings.Default.WindowMaximised = false;
			}

			Properties.Settings.Default.WindowHeight = this.Height;
			Properties.Settings.Default.WindowWidth = this.Width;
			Properties.Settings.Default.WindowLeft = this.Left;
			Properties.Settings.Default.WindowTop = this.Top;

            // Transfer variables
            Properties.Settings.Default.TransferredBy = tbTransferredBy.Text;
	
            // LSM
			if ( chkLsmEnableUse.IsChecked != null )
			{
				// IsChecked is a nullable bool; an indeterminate (null) state is stored as false.
				Properties.Settings.Default.LsmEnableUse = (bool)chkLsmEnableUse.IsChecked;
			} else
			{
				Properties.Settings.Default.LsmEnableUse = false;
			}

			Properties.Settings.Default.LsmStartCode = txtStartCode.Text;
			Properties.Settings.Default.LsmSenderName = txtSenderName.Text;
			Properties.Settings.Default.LsmSenderDepartment = txtSenderDepartment.Text;

			Properties.Settings.Default.LsmUserName = txtUserName.Text;

			if ( comboUserDept.SelectedItem != null )
			{
				// The department combo holds plain strings, so ToString gives the department name.
				Properties.Settings.Default.LsmUserDepartment = comboUserDept.SelectedItem.ToString();
			}

			// Reports 
			if ( cbIncRepSerialNumber.SelectedItem != null )
			{
				// The report combos hold ComboBoxItem objects built in
				// tabcontrolMain_SelectionChanged, so the name is read from Content.
				Properties.Settings.Default.RptIncSerialNumber = ( (ComboBoxItem)cbIncRepSerialNumber.SelectedItem ).Content.ToString();
			}

			try
			{
				// Date and time are kept as one setting. A missing date or a time text that does
				// not parse falls back to the current time.
				Properties.Settings.Default.RptIncDateTime = (DateTime)datepickerIncRepDate.SelectedDate + DateTime.Parse( tbIncRepTime.Text ).TimeOfDay;
			} catch
			{
				Properties.Settings.Default.RptIncDateTime = DateTime.Now;
			}

			if ( cbIncRepPeriod.SelectedItem != null )
			{
				Properties.Settings.Default.RptIncPeriod = ( (ComboBoxItem)cbIncRepPeriod.SelectedItem ).Content.ToString();
			}

			Properties.Settings.Default.RptIncFor = tbIncRepFor.Text;
			Properties.Settings.Default.RptIncLocation = tbIncRepLocation.Text;
			Properties.Settings.Default.RptIncType = tbIncRepType.Text;

			Int32 intPercent;
			// When TryParse fails it sets intPercent to 0, so text that is not a number is saved
			// as 0%.
			Int32.TryParse( tbIncRepPowerAvg.Text, out intPercent );
			Properties.Settings.Default.RptIncPowerAvg = intPercent;

			Int32.TryParse( tbIncRepRadioAvg.Text, out intPercent );
			Properties.Settings.Default.RptIncRadioAvg = intPercent;

			Int32.TryParse( tbIncRep8kHzAvg.Text, out intPercent );
			Properties.Settings.Default.RptInc8kHzAvg = intPercent;

			Int32.TryParse( tbIncRep33kHzAvg.Text, out intPercent );
			Properties.Settings.Default.RptInc33kHzAvg = intPercent;

			Int32.TryParse( tbIncRepAutoAvg.Text, out intPercent );
			Properties.Settings.Default.RptIncAutoAvg = intPercent;

			Int32.TryParse( tbIncRep512HzAvg.Text, out intPercent );
			Properties.Settings.Default.RptInc512HzAvg = intPercent;

			Int32.TryParse( tbIncRep640HzAvg.Text, out intPercent );
			Properties.Settings.Default.RptInc640HzAvg = intPercent;

			Int32.TryParse( tbIncRepPowerGood.Text, out intPercent );
			Properties.Settings.Default.RptIncPowerGood = intPercent;

			Int32.TryParse( tbIncRepRadioGood.Text, out intPercent );
			Properties.Settings.Default.RptIncRadioGood = intPercent;

			Int32.TryParse( tbIncRep8kHzGood.Text, out intPercent );
			Properties.Settings.Default.RptInc8kHzGood = intPercent;

			Int32.TryParse( tbIncRep33kHzGood.Text, out intPercent );
			Properties.Settings.Default.RptInc33kHzGood = intPercent;

			Int32.TryParse( tbIncRepAutoGood.Text, out intPercent );
			Properties.Settings.Default.RptIncAutoGood = intPercent;

			Int32.TryParse( tbIncRep512HzGood.Text, out intPercent );
			Properties.Settings.Default.RptInc512HzGood = intPercent;

			Int32.TryParse( tbIncRep640HzGood.Text, out intPercent );
			Properties.Settings.Default.RptInc640HzGood = intPercent;

			if ( cbLatRepSerialNumber.SelectedItem != null )
			{
				Properties.Settings.Default.RptLatSerialNumber = ( (ComboBoxItem)cbLatRepSerialNumber.SelectedItem ).Content.ToString();
			}

			try
			{
				// Casting a null SelectedDate throws; the catch then stores the current time.
				Properties.Settings.Default.RptLatDateFrom = (DateTime)datepickerLatRepDateFrom.SelectedDate;
			} catch
			{
				Properties.Settings.Default.RptLatDateFrom = DateTime.Now;
			}

			try
			{
				Properties.Settings.Default.RptLatDateTo = (DateTime)datepickerLatRepDateTo.SelectedDate;
			} catch
			{
				Properties.Settings.Default.RptLatDateTo = DateTime.Now;
			}

			Properties.Settings.Default.RptLatFor = tbLatRepFor.Text;

			Int32.TryParse( tbLatRepPowerAvg.Text, out intPercent );
			Properties.Settings.Default.RptLatPowerAvg = intPercent;

			Int32.TryParse( tbLatRepRadioAvg.Text, out intPercent );
			Properties.Settings.Default.RptLatRadioAvg = intPercent;

			Int32.TryParse( tbLatRep8kHzAvg.Text, out intPercent );
			Properties.Settings.Default.RptLat8kHzAvg = intPercent;

			Int32.TryParse( tbLatRep33kHzAvg.Text, out intPercent );
			Properties.Settings.Default.RptLat33kHzAvg = intPercent;

			Int32.TryParse( tbLatRepAutoAvg.Text, out intPercent );
			Properties.Settings.Default.RptLatAutoAvg = intPercent;

			Int32.TryParse( tbLatRep512HzAvg.Text, out intPercent );
			Properties.Settings.Default.RptLat512HzAvg = intPercent;

			Int32.TryParse( tbLatRep640HzAvg.Text, out intPercent );
			Properties.Settings.Default.RptLat640HzAvg = intPercent;

			Int32.TryParse( tbLatRepPowerGood.Text, out intPercent );
			Properties.Settings.Default.RptLatPowerGood = intPercent;

			Int32.TryParse( tbLatRepRadioGood.Text, out intPercent );
			Properties.Settings.Default.RptLatRadioGood = intPercent;

			Int32.TryParse( tbLatRep8kHzGood.Text, out intPercent );
			Properties.Settings.Default.RptLat8kHzGood = intPercent;

			Int32.TryParse( tbLatRep33kHzGood.Text, out intPercent );
			Properties.Settings.Default.RptLat33kHzGood = intPercent;

			Int32.TryParse( tbLatRepAutoGood.Text, out intPercent );
			Properties.Settings.Default.RptLatAutoGood = intPercent;

			Int32.TryParse( tbLatRep512HzGood.Text, out intPercent );
			Properties.Settings.Default.RptLat512HzGood = intPercent;

			Int32.TryParse( tbLatRep640HzGood.Text, out intPercent );
			Properties.Settings.Default.RptLat640HzGood = intPercent;

			if ( cbSumRepSerialNumber.SelectedItem != null )
			{
				Properties.Settings.Default.RptSumSerialNumber = ( (ComboBoxItem)cbSumRepSerialNumber.SelectedItem ).Content.ToString();
			}

			Properties.Settings.Default.RptSumFor = tbSumRepFor.Text;
            
            // Language
            if ( cbLanguage.SelectedItem != null )
            {
                // Language entries have the form "NativeName\t[culture]". Index 1 is the culture
                // name inside the brackets, for example "English (United Kingdom)\t[en-GB]" gives
                // "en-GB".
                string[] stringSeparator = cbLanguage.SelectedItem.ToString().Split('\t');
                string localLanguage = stringSeparator[1].Trim('[', ']');
                Properties.Settings.Default.Language = localLanguage;
            }

			// Save all
            if (chkUnpairBluetooth.IsChecked != null)
            {
                Properties.Settings.Default.UnpairBluetoothLocators = (bool)chkUnpairBluetooth.IsChecked;
            }
            else
            {
                Properties.Settings.Default.UnpairBluetoothLocators = false;
            }
			// Settings changed earlier by event handlers are only written to disk here, on close.
			Properties.Settings.Default.Save();
		}

		/// <summary>
		/// Executed when program closing
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void Window_Closing( object sender, System.ComponentModel.CancelEventArgs e )
		{
			// Settings are saved in Closing, not Closed, so the controls can still be read.
			saveApplicationSettings();
			ErrorLogger.log("Window_Closing", ErrorLogger.LogType.Information, "Program closing");
		}

		/// <summary>
		/// Executed immediately after the program has closed
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void Window_Closed( object sender, EventArgs e )
		{
			// Disconnect from a locator
			try
			{
				// Disconnect errors are ignored so that UnloadBluetooth below still runs.
				currentLocator.disconnect(); 
				bluetoothManager.DisconnectFromLocator();
			} catch 
            {
            }

			// Unload bluetooth
			bluetoothManager.UnloadBluetooth();
		}

		/// <summary>
		/// Creates locator icon and name for the tree view list
		/// </summary>
		/// <param name="itemText"></param>
		/// <param name="iconName"></param>
		/// <param name="smallIcon"></param>
		/// <returns></returns>
		private StackPanel CreateLocatorTreeItem( string itemText, string iconName, bool smallIcon, string treeLabel = "" )
		{
			StackPanel itemPanel = new StackPanel();
			itemPanel.Orientation = Orientation.Horizontal;
			itemPanel.Height = 30;
			
			Image itemImage = new Image();

			if ( smallIcon )
			{
				itemImage.Width = 24;
				itemImage.Height = 24;
			}
			// iconName is a path relative to the Icons resource folder, for example
			// "48px/View.png".
			itemImage.Source = new BitmapImage( new Uri( "pack://application:,,,/lcvu;component/Icons/" + iconName, UriKind.RelativeOrAbsolute ) );
			itemPanel.Children.Add( itemImage );

			TextBlock itemTextBlock = new TextBlock();
			itemTextBlock.Text = itemText;
			itemTextBlock.VerticalAlignment = VerticalAlignment.Center;
			if ( treeLabel != "" )
			{
				// treeLabel is only assigned when it is not empty, because a WPF Name cannot be an
				// empty string.
				itemTextBlock.Name = treeLabel;
			}
			itemPanel.Children.Add( itemTextBlock );

			return itemPanel;
		}

		/// <summary>
		/// Get the text of a tree view item
		/// </summary>
		/// <param name="treeItem"></param>
		/// <returns></returns>
		private string GetLocatorTreeItemText( TreeViewItem treeItem )
		{
			// get stackpanel from header
			StackPanel treeStackPanel = (StackPanel)treeItem.Header;

			// return textblock from stackpanel
			string itemName = ( treeStackPanel.Children[1] as TextBlock ).Text;

			return itemName;
		}

		/// <summary>
		/// Remove all items from the specified branch
		/// </summary>
		/// <param name="treeBranch"></param>
		private void ClearLocatorTreeBranch( TreeViewItem treeBranch )
		{
			treeBranch.Items.Clear();
		}

		/// <summary>
		/// Clear and populate from database
		/// </summary>
		private void PopulateFleetLocatorList()
		{
			// Get list of fleet locators
			string[] namesList = DataInterface.getFleetLocatorList();

			ClearLocatorTreeBranch( branchFleetLocators );

			foreach ( string itemText in namesList )
			{
				StackPanel itemPanel = CreateLocatorTreeItem(itemText, "48px/View.png", true);

				TreeViewItem treeItem = new TreeViewItem();
				treeItem.Header = itemPanel;
				branchFleetLocators.Items.Add( treeItem );
			}
		}

		/// <summary>
		/// Creates item list for the settings GUI
		/// </summary>
		/// <param name="objectName"></param>
		/// <param name="iconName"></param>
		/// <param name="heading"></param>
		/// <param name="value"></param>
		/// <param name="type"></param>
		/// <param name="addSetButton"></param>
		/// <returns></returns>
		public enum SettingDisplayType : int { TextBox, CheckBox, Button };
		/// <summary>
		/// Button names are what btnChangeSetting_Click switches on, so objectName must match one
		/// of its cases for the button to do anything.
		/// </summary>
		private StackPanel createListItem( string objectName, string iconName,
			string heading, string value, SettingDisplayType type, bool addSetButton )
		{
			StackPanel itemPanel = new StackPanel();
			itemPanel.Orientation = Orientation.Horizontal;
			itemPanel.Height = 40;

			Image itemImage = new Image();
			itemImage.Width = 32;
			itemImage.Height = 32;

			itemImage.Source = new BitmapImage( new Uri( "pack://application:,,,/lcvu;component/Icons/" + iconName, UriKind.RelativeOrAbsolute ) );
			itemPanel.Children.Add( itemImage );

			Separator sep1 = new Separator();
			sep1.Width = 20;
			sep1.Visibility = Visibility.Hidden;
			itemPanel.Children.Add( sep1 );

			TextBlock itemText = new TextBlock();
			itemText.Width = 100;
			itemText.Text = heading;
			itemText.VerticalAlignment = VerticalAlignment.Center;
			itemPanel.Children.Add( itemText );

			Separator sep2 = new Separator();
			sep2.Width = 20;
			sep2.Visibility = Visibility.Hidden;
			itemPanel.Children.Add( sep2 );

			if ( SettingDisplayType.TextBox == type )
			{
				var itemTextbox = new TextBox();
				itemTextbox.Width = 200;
				itemTextbox.Text = value;
				itemTextbox.VerticalAlignment = VerticalAlignment.Center;
				itemTextbox.IsReadOnly = true;
				itemTextbox.Name = objectName;
				itemPanel.Children.Add( itemTextbox );
			}

			if ( SettingDisplayType.CheckBox == type )
			{
				var itemCheckbox = new CheckBox();
				itemCheckbox.Width = 200;
				itemCheckbox.IsChecked = true;
				itemCheckbox.VerticalAlignment = VerticalAlignment.Center;
				itemCheckbox.IsEnabled = false;
				itemCheckbox.Name = objectName;
				itemPanel.Children.Add( itemCheckbox );
			}

			if ( SettingDisplayType.Button == type )
			{
				var itemButton = new Button();
				itemButton.Width = 200;
				itemButton.Content = value;
				itemButton.VerticalAlignment = VerticalAlignment.Center;
				itemButton.IsEnabled = true;
				itemButton.Name = objectName;
				itemButton.Click += new RoutedEventHandler( btnChangeSetting_Click );
				itemPanel.Children.Add( itemButton );
			}

			// Optional; add a space and a Set button
			if ( addSetButton )
			{
				Separator sep3 = new Separator();
				sep3.Width = 20;
				sep3.Visibility = Visibility.Hidden;
				itemPanel.Children.Add( sep3 );

				Button itemSetButton = new Button();
				itemSetButton.Width = 50;
				itemSetButton.Content = "Set";
				itemSetButton.VerticalAlignment = VerticalAlignment.Center;
				itemSetButton.IsEnabled = true;
				// The "Btn" suffix makes this name differ from the value control's name, which
				// matches none of the btnChangeSetting_Click cases.
				itemSetButton.Name = objectName + "Btn";
				itemSetButton.Click += new RoutedEventHandler( btnChangeSetting_Click );
				itemPanel.Children.Add( itemSetButton );
			}

			return itemPanel;
		}
		
		/// <summary>
		/// User clicked on different tab
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void tabcontrolMain_SelectionChanged( object sender, SelectionChangedEventArgs e )
		{
			// SelectionChanged bubbles up from the combos and data grids inside the tabs; only a
			// real tab change is handled here.
			if ( e.Source != tabcontrolMain )
			{
				return;
			}

			// Populate with current date
			if ( tabcontrolMain.SelectedItem == tabLocator )
			{
				datepickerDownloadFromDate.SelectedDate = DateTime.Now;
			}

			// Fill reports combo on first display
			if ( tabcontrolMain.SelectedItem == tabReports )
			{
				// The serial combos are rebuilt on every visit to the Reports tab, so locators
				// imported since the last visit appear.
				string[] namesList = DataInterface.getFleetLocatorList();

				string prevIncRep;
				// The current selection is taken before the clear, so it survives the rebuild.
				// With no selection, the saved setting is used.
				if ( cbIncRepSerialNumber.SelectedItem == null )
				{
					prevIncRep = Properties.Settings.Default.RptIncSerialNumber;
				} else
				{
					prevIncRep = ( (ComboBoxItem)cbIncRepSerialNumber.SelectedItem ).Content.ToString();
				}

				// Clear down all items first
				cbIncRepSerialNumber.Items.Clear();

				foreach ( string itemText in namesList )
				{
					ComboBoxItem cboItem = new ComboBoxItem();
					cboItem.Content = itemText;
					cbIncRepSerialNumber.Items.Add( cboItem );
				}

				for ( int i = 0; i < cbIncRepSerialNumber.Items.Count; i++ )
				{
					ComboBoxItem nextItem = (ComboBoxItem)cbIncRepSerialNumber.Items[i];

					// If the previous serial is no longer in the list, nothing gets selected.
					if ( nextItem.Content.ToString() == prevIncRep )
					{
						cbIncRepSerialNumber.SelectedItem = nextItem;
					}
				}

				string prevLatRep;
				if ( cbLatRepSerialNumber.SelectedItem == null )
				{
					prevLatRep = Properties.Settings.Default.RptLatSerialNumber;
				} else
				{
					prevLatRep = ( (ComboBoxItem)cbLatRepSerialNumber.SelectedItem ).Content.ToString();
				}

				cbLatRepSerialNumber.Items.Clear();

				foreach ( string itemText in namesList )
				{
					ComboBoxItem cboItem = new ComboBoxItem();
					cboItem.Content = itemText;
					cbLatRepSerialNumber.Items.Add( cboItem );
				}

				for ( int i = 0; i < cbLatRepSerialNumber.Items.Count; i++ )
				{
					ComboBoxItem nextItem = (ComboBoxItem)cbLatRepSerialNumber.Items[i];

					if ( nextItem.Content.ToString() == prevLatRep )
					{
						cbLatRepSerialNumber.SelectedItem = nextItem;
					}
				}

				string prevSumRep;
				if ( cbSumRepSerialNumber.SelectedItem == null )
				{
					prevSumRep = Properties.Settings.Default.RptSumSerialNumber;
				}
				else
				{
					prevSumRep = ( (ComboBoxItem)cbSumRepSerialNumber.SelectedItem ).Content.ToString();
				}

				cbSumRepSerialNumber.Items.Clear();

				foreach ( string itemText in namesList )
				{
					ComboBoxItem cboItem = new ComboBoxItem();
					cboItem.Content = itemText;
					cbSumRepSerialNumber.Items.Add( cboItem );
				}

				for ( int i = 0; i < cbSumRepSerialNumber.Items.Count; i++ )
				{
					ComboBoxItem nextItem = (ComboBoxItem)cbSumRepSerialNumber.Items[i];

					if ( nextItem.Content.ToString() == prevSumRep )
					{
						cbSumRepSerialNumber.SelectedItem = nextItem;
					}
				}
			}
		}

		/// <summary>
		/// A tree viewer item was selected. Connect context menu items
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void TreeSelectedClick( object sender, RoutedPropertyChangedEventArgs<Object> e )
		{
			// Get the selected tree view item
			TreeViewItem treeItem = ( treeLocators.SelectedItem as TreeViewItem );

			// Create a context menu
			ContextMenu mainMenu = new ContextMenu();

			// Connect button works for visible locators
			MenuItem itemConnect = new MenuItem
			{
				Header = "Connect"
			};
			itemConnect.Name = "cmdConnect";
			itemConnect.Click += new RoutedEventHandler( TreeMenuClick );

			// Disconnect button works for visible locators
			MenuItem itemDisconnect = new MenuItem
			{
				Header = "Disconnect"
			};
			itemDisconnect.Name = "cmdDisconnect";
			itemDisconnect.Click += new RoutedEventHandler( TreeMenuClick );

			// Refresh works for visible locators
			MenuItem itemRefresh = new MenuItem
			{
				Header = "Refresh"
			};
			itemRefresh.Name = "cmdRefresh";
			itemRefresh.Click += new RoutedEventHandler( TreeMenuClick );

			// Refresh works for fleet locators
			MenuItem itemRefreshFolder = new MenuItem
			{
				Header = "Refresh"
			};
			itemRefreshFolder.Name = "cmdFolderRefresh";
			itemRefreshFolder.Click += new RoutedEventHandler( TreeMenuClick );

			// If no item is selected
			if ( treeItem == null || treeItem.Focus() == false )
			{ return; }

			// Cannot get text from a folder like Visible Locators
			if ( treeItem.Header == null )
			{
				return;
			}
			// Read before the branch checks, since fleet items pass this name on as a serial
			// number.
			var locatorName = GetLocatorTreeItemText( treeItem );

			// Check if clicked on locator tree grouping or a locator
			if ( treeItem == branchVisibleLocators )
			{
				treeItem.ContextMenu = mainMenu;
				mainMenu.Items.Add( itemRefresh );
				return;
			}
			if ( treeItem == branchFleetLocators )
			{
				treeItem.ContextMenu = mainMenu;
				mainMenu.Items.Add( itemRefreshFolder );
				return;
			}

			// Check for valid parent. For locator within a locator grouping
			TreeViewItem typeChk;

			try
			{
				// The root branches have the TreeView, not a TreeViewItem, as Parent, so the cast
				// throws and the catch ends processing.
				var typeItem = GetLocatorTreeItemText( (TreeViewItem)treeItem.Parent );
				typeChk = (TreeViewItem)treeItem.Parent;
			} catch
			{
				// ignore the empty tree item at top
				return;
			}

			// Parent is valid visible locator list, so connect and disconnect all btns
			if ( typeChk == branchVisibleLocators )
			{
				treeItem.ContextMenu = mainMenu;
				mainMenu.Items.Add( itemConnect );
				mainMenu.Items.Add( itemDisconnect );
				return;
			}

			// Parent is valid fleet locator list, so show no context menu
			// Even if connection it can't connect to anything from here
			if ( typeChk == branchFleetLocators )
			{
				// Selecting a fleet locator opens the View tab at once and loads that serial's
				// activities. The context menu only shows the name.
				SelectTab( "tabViewData" );

				// Get correct data from db and populate
				PopulateFileListGrid( locatorName );

				treeItem.ContextMenu = mainMenu;
				mainMenu.Items.Add( new MenuItem() { Header = locatorName } );

				return;
			}

			// Clear any previous menu
			treeItem.ContextMenu = mainMenu;
			// Any item not under a known branch gets an empty, hidden menu, replacing one left
			// over from an earlier selection.
			treeItem.ContextMenu.Visibility = Visibility.Hidden;
		}

		/// <summary>
		/// Connection timed out
		/// </summary>
		/// <param name="op"></param>
		private void monitorLocatorConnect( LocatorConnectionOp op )
		{
			if ( LocatorConnectionOp.Start == op )
			{
				lblLocatorTitle.Content = StringTables.UiStrings.Connecting;
				setFlashingAnimation( imgLocatorTab, true );

				connectionInProgress = true;
				// Stop before Start restarts the timeout, so a reconnect gets a full interval.
				timerConnect.Stop();
				timerConnect.Start();
			}

			if ( LocatorConnectionOp.Expired == op )
			{
				setFlashingAnimation( imgLocatorTab, false );

				// Only report failure when no identity arrived first; locatorGotIdentity clears
				// connectionInProgress through Stop.
				if ( connectionInProgress == true )
				{
					connectionInProgress = false;
					// Clearing the name lets the user retry the same locator, because
					// connectLocator skips a name equal to currentLocatorName.
					currentLocatorName = "";

					lblLocatorTitle.Content = StringTables.UiStrings.NotConn;

					MessageBox.Show( StringTables.UiStrings.ConnectFail, StringTables.UiStrings.Error, MessageBoxButton.OK, MessageBoxImage.Error );
				}
			}

			if ( LocatorConnectionOp.Stop == op )
			{
				setFlashingAnimation( imgLocatorTab, false );
				connectionInProgress = false;
				timerConnect.Stop();
			}
		}

		/// <summary>
		/// Timer to check for connection complete
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void timerConnectExpired( object sender, object e )
		{
			monitorLocatorConnect( LocatorConnectionOp.Expired );
		}

		/// <summary>
		/// Connect to a locator via its Bluetooth name
		/// </summary>
		private void connectLocator()
		{
			// Currently selected tree item
			// SelectedItem is null with no selection; the null check below handles that case.
			TreeViewItem treeItem = (TreeViewItem)treeLocators.SelectedItem;

			if ( treeItem == null )
			{
				MessageBox.Show( StringTables.UiStrings.SelectLocator, StringTables.UiStrings.Error, MessageBoxButton.OK, MessageBoxImage.Error );
				return;
			}

			// Check if its the right tree view
			TreeViewItem typeChk;

			try
			{
				// The cast throws for a root branch, whose Parent is the TreeView itself.
				typeChk = (TreeViewItem)treeItem.Parent;
			} catch
			{
				// ignore the empty tree item at top
				MessageBox.Show( StringTables.UiStrings.SelectLocator, StringTables.UiStrings.Error, MessageBoxButton.OK, MessageBoxImage.Error );
				return;
			}

			// Only entries under Visible Locators can be connected. Fleet entries hold database
			// serials, not Bluetooth names.
			if ( typeChk != branchVisibleLocators )
			{
				MessageBox.Show( StringTables.UiStrings.SelectLocator, StringTables.UiStrings.Error, MessageBoxButton.OK, MessageBoxImage.Error );
				return;
			}

			// Now correct tab is definitely visible
			var locatorName = GetLocatorTreeItemText( treeItem );
			SelectTab( "tabLocator" );

			// Only change locator if different to last
			if ( currentLocatorName != locatorName )
			{
				monitorLocatorConnect( LocatorConnectionOp.Start );

				// Connect CDL software to a Locator 
				bluetoothManager.ConnectToLocatorByName( locatorName );

				// Remember name to see if different next time dropdown changes
				currentLocatorName = locatorName;
			}
		}

		/// <summary>
		/// Disconnect the current locator if connected
		/// </summary>
		private void disconnectLocator()
		{
			// Stop connection monitor
			monitorLocatorConnect( LocatorConnectionOp.Stop );

            // Optionally remove any previously paired serial port devices
            if (Properties.Settings.Default.UnpairBluetoothLocators)
            {
                // Unpairing uses currentLocatorName, so it has to come before that name is cleared
                // at the end of this method.
                bluetoothManager.UnpairLocatorByName(currentLocatorName);
            }

			// Stop the newlink comms layer
			currentLocator.disconnect();
			bluetoothManager.DisconnectFromLocator();

			// Ensure menus and flags are correct
			locatorDisconnected();
			// Clearing the name lets the same locator be connected again.
			currentLocatorName = "";
		}

		/// <summary>
		/// Executed when a context menu item is clicked on
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void TreeMenuClick( object sender, RoutedEventArgs e )
		{
			MenuItem itemClicked = sender as MenuItem;

			switch ( itemClicked.Name )
			{
				// Connect if not already
				case "cmdConnect":
                    connectLocator();
					break;

				// Disconnect if currently connected
				case "cmdDisconnect":
                    disconnectLocator();
					break;

				// Locators within a groupnig might still be connected, so allow search
				case "cmdRefresh":
					// The animation is stopped in bluetoothDiscoveryComplete.
					setFlashingAnimation( imgVisibleLocators, true );
					bluetoothManager.SearchForLocators();
					break;

				// Set folder name and call to refresh
				case "cmdFolderRefresh":
					PopulateFleetLocatorList();
					break;
			}
		}

		/// <summary>
		/// More logging
		/// </summary>
		/// <param name="msg"></param>
		private void SetStatusBarText( String msg )
		{
			lblStatusText.Text = msg;
		}

		/// <summary>
		/// Change between main tabs
		/// </summary>
		/// <param name="tabName"></param>
		private void SelectTab( string tabName )
		{
			// Cycle through all tabs to find correct one to switch to
			foreach ( TabItem item in tabcontrolMain.Items )
			{
				if ( item.Name == tabName )
				{
					tabcontrolMain.SelectedItem = item;
					return;
				}
			}
		}

		/// <summary>
		/// Read from assembly info
		/// </summary>
		/// <param name="libName"></param>
		/// <returns></returns>
		private string getLibraryVersion( string libName )
		{
			string retVal = "";

			try
			{
				// ReflectionOnlyLoadFrom reads only the version metadata without running the
				// library. A missing file is logged and gives an empty string.
				Assembly asmb = System.Reflection.Assembly.ReflectionOnlyLoadFrom( libName );
				AssemblyName asmbName = asmb.GetName();
				Version ver = asmbName.Version;
				retVal = ver.ToString();
			} catch ( Exception ex )
			{
				ErrorLogger.log("getLibraryVersion", ErrorLogger.LogType.Exception, ex.Message);
			}

			return retVal;
		}

		/// <summary>
		/// Button callbacks
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void btnHome_Click( object sender, RoutedEventArgs e )
		{
			SelectTab( "tabLocator" );
		}

		/// <summary>
		/// Search for a changed list of visible locators
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void btnRefresh_Click( object sender, RoutedEventArgs e )
		{
			// Name list from the fleet
			PopulateFleetLocatorList();

			setFlashingAnimation( imgVisibleLocators, true );
			bluetoothManager.SearchForLocators();
		}

		/// <summary>
		/// Button press
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void btnConnect_Click( object sender, RoutedEventArgs e )
		{
			connectLocator();
		}

		/// <summary>
		/// Button press
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void btnDisconnect_Click( object sender, RoutedEventArgs e )
		{
			disconnectLocator();
		}

		/// <summary>
		/// Button press
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void btnExit_Click( object sender, RoutedEventArgs e )
		{
			System.Windows.Application.Current.Shutdown();
		}

		/// <summary>
		/// Change a locator comms/info setting like contact name, telephone etc.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void btnChangeSetting_Click( object sender, RoutedEventArgs e )
		{
			string buttonName;
			string retrievedValue;

			// Check which button was pressed
			if ( e.Source is Button )
			{
				var button = (Button)e.Source;
				buttonName = button.Name;
			} else
			{
				return;
			}

            GetValueWindow newValueWindow = new GetValueWindow();

			switch ( buttonName )
			{
				case "btnConfDateTime":
					var dateTime = DateTime.Now;
					// The locator takes date and time as separate strings: ddMMyy and HHmmss, for
					// example 250316 and 143005.
					string newDate = dateTime.ToString("ddMMyy");
					string newTime = DateTime.Now.ToString("HHmmss");
					
					currentLocator.setDate(newDate);
					currentLocator.setTime(newTime);
                    break;

				// Show a dialog and get a new value
				case "btnConfContact":

					// Get current value
					retrievedValue = tbConfContact.Text;

					// Fill dialog
					newValueWindow.description = "Please enter a Contact Name.";
					newValueWindow.windowTitle = "Contact Name";
					newValueWindow.value = retrievedValue;
                    
                    if (newValueWindow.ShowDialog() == true)
					{
						// Contact name and user ID are sent in upper case; the phone number is
						// sent as typed.
						currentLocator.setContactName( newValueWindow.value.ToUpper() );
                    }
                    break;

                case "btnConfPhoneNumber":
                      // Get current value
                    retrievedValue = tbConfPhoneNumber.Text;

                    // Fill dialog
                    newValueWindow.description = "Please enter a Contact Phone Number.";
                    newValueWindow.windowTitle = "Phone Number";
                    newValueWindow.value = retrievedValue;

                    if (newValueWindow.ShowDialog() == true)
                    {
                        currentLocator.setTelephone(newValueWindow.value);
                    }
                    break;

				case "btnConfUser":
					// Get current value
					retrievedValue = tbConfUser.Text;

					// Fill dialog
					newValueWindow.description = "Please enter a User ID.";
					newValueWindow.windowTitle = "Locator User ID";
					newValueWindow.value = retrievedValue;

					if ( newValueWindow.ShowDialog() == true )
					{
						currentLocator.setUserId( newValueWindow.value.ToUpper() );
					}
					break;
			}

            // Close child dialog
            newValueWindow.Close();
        }

		/// <summary>
		/// Open the about window with version details
		/// </summary>
		private void showAboutBox()
		{
			// Build version number string
			string versionDetails = "";

			Assembly asmb = Assembly.GetEntryAssembly();
			AssemblyName asmbName = asmb.GetName();
			Version ver = asmbName.Version;
            versionDetails += "LOGiCAT VU Version: " + ver.ToString() + "\n";
			versionDetails += "LocatorComms Version: " + getLibraryVersion( ".\\LocatorComms.dll" ) + "\n";
			versionDetails += "Locators Version: " + getLibraryVersion( ".\\Locators.dll" ) + "\n";
			versionDetails += "LocatorUtils Version: " + getLibraryVersion( ".\\LocatorUtils.dll" ) + "\n";
			versionDetails += "Newtonsoft.Json Version: " + getLibraryVersion( ".\\Newtonsoft.Json.dll" ) + "\n";
			versionDetails += "System.Data.SQLite Version: " + getLibraryVersion( ".\\System.Data.SQLite.dll" ) + "\n";
			versionDetails += "WCL Version: " + getLibraryVersion( ".\\wcl.dll" ) + "\n";
			versionDetails += "WebComms Version: " + getLibraryVersion( ".\\WebComms.dll" ) + "\n";

            AboutDialogue newAboutDialog = new AboutDialogue()
			{
				Owner = this
			};
			newAboutDialog.txtVersionDetails.Text = versionDetails;
			newAboutDialog.lblCopyright.Content = "LOGiCAT VU\nVersion " + ver.ToString() + "\nCopyright © 2016";
			newAboutDialog.Show();
		}

		/// <summary>
		/// Add new link to help menu
		/// </summary>
		/// <param name="itemName"></param>
		/// <param name="itemText"></param>
		private void addHelpMenuItem(String itemName, string itemText)
		{
			MenuItem helpItem = new MenuItem();
			helpItem.Name = itemName;
			helpItem.Click += new RoutedEventHandler( menuHelp_Click );
			helpItem.Header = itemText;
			menuHelp.Items.Add( helpItem );
		}

		/// <summary>
		/// Put files inside help folder into help link dictionary
		/// </summary>
		private void populateHelpMenu()
		{
            string[] files = new string[0];
            
            try
            {
				// Try to find culture specific help
				string helpPath = "Help\\" + Thread.CurrentThread.CurrentUICulture.Name;

				if ( Directory.Exists( helpPath ) )
				{
					files = Directory.GetFiles( helpPath, "*.pdf" );
				}

				// Default language files
				if (files.Length <= 0)
				{
					helpPath = "Help";
					files = Directory.GetFiles(helpPath, "*.pdf");
				}

				for ( int i = 0; i < files.Length; i++ )
                {
					// Clean up filename 
					string menuItemText = Path.GetFileNameWithoutExtension(files[i]);

					// Easier to strip most punctuation and spaces from menu name
					string menuItemID = "menuitem" + menuItemText;
					// Only spaces are replaced. Other characters that are not allowed in a WPF
					// Name make the Name setter throw, and that file is logged and skipped.
					menuItemID = menuItemID.Replace(' ', '_');

					try
                    {
                        // Two files that map to the same ID make Add throw, so only the first one
                        // is listed.
                        helpFileDictionary.Add(menuItemID, files[i]);
                        addHelpMenuItem(menuItemID, menuItemText);
                    }
                    catch (Exception e)
                    {
						ErrorLogger.log("populateHelpMenu", ErrorLogger.LogType.Exception, e.Message);
					}
                }
            }
            catch (Exception e)
            {
				ErrorLogger.log("populateHelpMenu", ErrorLogger.LogType.Exception, e.Message);
            }

            // Put about menu at the end
            menuHelp.Items.Add(new Separator());
            addHelpMenuItem("menuitemAbout", "About");
        }

		/// <summary>
		/// Open correct help file
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void menuHelp_Click(object sender, RoutedEventArgs e)
		{
			MenuItem clickedItem = (MenuItem)sender;

            // About is not in the dictionary, so it is handled on its own here.
            if (clickedItem.Name == "menuitemAbout")
            {
                showAboutBox();
            }

            // Check if the clicked item is one of the help files
            if (helpFileDictionary.ContainsKey(clickedItem.Name))
            {
                // Open the .pdf in its default viewer
                string helpFileToOpen = helpFileDictionary[clickedItem.Name];
                // Process.Start opens the PDF in whatever program the shell has associated with
                // .pdf.
                Process.Start(helpFileToOpen);
            }
        }

        /// <summary>
        /// Connect to a locator by their Bluetooth adapter name
        /// </summary>
        private void SetUpBluetoothLocatorComms()
		{
			try
			{
				bluetoothManager = new BluetoothLocatorManager();
				bluetoothManager.NotifyDiscoveryComplete += new EventHandler( bluetoothDiscoveryComplete );
				bluetoothManager.NotifyDataReceived += new BluetoothLocatorManager.NotifyDataReceivedEventHandler( bluetoothDataReceived );
				bluetoothManager.NotifyDisconnect += new BluetoothLocatorManager.NotifyDisconnectEventHandler( bluetoothDisconnected );

				// Search for locators to populate visible locators list
				setFlashingAnimation( imgVisibleLocators, true );
				// This first search runs when the program starts; its result arrives in
				// bluetoothDiscoveryComplete.
				bluetoothManager.SearchForLocators(2);

				// Await event when GetIdentity finishes to enable relevant controls with locator parameters
				currentLocator.setCommsChannel( bluetoothManager );
				currentLocator.addReceivedIdentityEventHandler( new Locator.ReceivedIdentityDelegate( locatorGotIdentity ) );
				currentLocator.addReceivedFileListEventHandler( new Locator.ReceivedFileListDelegate( locatorGotFileList ) );
				currentLocator.addReceivedFileEventHandler( new Locator.ReceivedFileDelegate( locatorGotFile ) );
				currentLocator.addCommsTimeoutEventHandler( new Locator.CommsTimeoutDelegate( locatorCommsTimeout ) );
				currentLocator.addCommsStatusEventHandler( new Locator.CommsStatusDelegate( locatorCommsStatus ) );

				// parameters
				currentLocator.setReplyTimeout(3000);
                currentLocator.setCommsDebugFileName(commsDebugFileName);

                currentLocator.setFileDestination(logFileDestination);
                currentLocator.setListSeparator(windowsListSeparator);
                // The real name replaces "Unknown" in btnDownload_Click just before each download.
                currentLocator.setTransferredByName("Unknown");

                // Start a timer explicitly for the comms layer.
				// This calls the clock() function within Locator
				timerComms = new DispatcherTimer();
				timerComms.Tick += new EventHandler(timerCommsTick);
				// The locator layer is driven only by clock() calls, made every 10 ms from the UI
				// thread, so its callbacks run on the UI thread.
				timerComms.Interval = new TimeSpan(0, 0, 0, 0, 10);
				timerComms.Start();

				// Connection monitor
				timerConnect = new DispatcherTimer();
				timerConnect.Tick += new EventHandler(timerConnectExpired);
				// timerConnect is created here but only started by monitorLocatorConnect(Start).
				timerConnect.Interval = new TimeSpan(0, 0, Properties.Settings.Default.ConnectionTimeoutSeconds);
			} catch ( Exception theException )
			{
				ErrorLogger.log("SetUpBluetoothLocatorComms", ErrorLogger.LogType.Exception, theException.Message);

				MessageBox.Show( theException.Message, StringTables.UiStrings.Exception, MessageBoxButton.OK, MessageBoxImage.Error );
			}
		}

		/// <summary>
		/// No visible locators found
		/// </summary>
		private void displayNoVisibleLocators()
		{
			// Create a temporary entry
			StackPanel itemPanel = CreateLocatorTreeItem("<None Found>", "48px/Logicat-Logo.png", true);

			// rebuild tree list
			TreeViewItem treeItem = new TreeViewItem();
			treeItem.Header = itemPanel;
			treeItem.IsEnabled = false;
			treeItem.FontStyle = FontStyles.Italic;
			branchVisibleLocators.Items.Add( treeItem );
		}

		/// <summary>
		/// Callback on new systems found on local device
		/// </summary>
		/// <param name="theEvent"></param>
		/// <param name="EventArgs"></param>
		private void bluetoothDiscoveryComplete( object sender, EventArgs e )
		{
			// Stop any animation
			setFlashingAnimation( imgVisibleLocators, false );

			// Reset visible locators list
			ClearLocatorTreeBranch( branchVisibleLocators );

			// Check if no visible locators found
			if ( bluetoothManager.locatorList.Count == 0 )
			{
				displayNoVisibleLocators();
				return;
			}

			// Expand visible locator branch to show any found
			branchVisibleLocators.IsExpanded = true;
			bool firstItem = true;

			// rebuild tree list
			foreach ( BluetoothLocatorIdentity id in bluetoothManager.locatorList )
			{
				StackPanel itemPanel = CreateLocatorTreeItem(id.name, "48px/Bluetooth.png", true);

				TreeViewItem treeItem = new TreeViewItem();
				treeItem.Header = itemPanel;
				treeItem.MouseDoubleClick += visibleLocator_MouseDoubleClick;

				branchVisibleLocators.Items.Add( treeItem );

				// Highlight the first locator by default
				if ( firstItem )
				{
					// Selecting the first item fires TreeSelectedClick, which gives it the
					// Connect/Disconnect context menu.
					treeItem.IsSelected = true;
					firstItem = false;
				}
			}
		}

		/// <summary>
		/// CDL Tasks received bluetooth data
		/// </summary>
		/// <param name="theEvent"></param>
		/// <param name="EventArgs"></param>
		private void bluetoothDataReceived( byte[] data )
		{
			// Push data to CDL packet parser
			currentLocator.getReceiveDataFromChannel();
		}

		/// <summary>
		/// Bluetooth comms closed
		/// </summary>
		/// <param name="resp"></param>
		private void bluetoothDisconnected()
		{
			// disconnectLocator also unpairs the locator if that setting is on.
			disconnectLocator();
			MessageBox.Show( StringTables.UiStrings.LocatorDisconnected, StringTables.UiStrings.Information, MessageBoxButton.OK, MessageBoxImage.Information );
		}

		/// <summary>
		/// Locator connected successfully, so enable visible GUI controls
		/// </summary>
		/// <param name="resp"></param>
		private void locatorGotIdentity( LocatorIdentity identity )
		{
			gridIseriesLiveData.Visibility = Visibility.Visible;
			spIseriesDownloadStatus.Visibility = Visibility.Visible;
			spIseriesDownloadActions.Visibility = Visibility.Visible;
            gridIseriesDownload.Visibility = Visibility.Visible;
            spLocViewData.Visibility = Visibility.Visible;

			// The serial is matched as a substring of the Bluetooth names in the visible list.
			highlightConnectedLocator(identity.serialNumber);

			tbInfoModel.Text = identity.modelType;
			tbInfoSerialNumber.Text = identity.serialNumber;
			tbInfoSoftwareVersion.Text = identity.firmwareVersion;
			tbInfoCalDue.Text = identity.calDueMonths.ToString();
			tbInfoBatteryLevel.Text = identity.batteryLevel.ToString();
			tbInfoDepth.Text = identity.depth.ToString();

			if ( identity.estOk == true )
			{
				tbInfoEstOk.Text = "Yes";
			} else
			{
				tbInfoEstOk.Text = "No";
			}

            switch (identity.mode)
            {
                // Mode codes 0 to 6 follow the order of the performance-criteria columns in the
                // report tab. Any other code is shown as received.
                case "0":
                    tbInfoMode.Text = "Power";
                    break;

                case "1":
                    tbInfoMode.Text = "Radio";
                    break;

                case "2":
                    tbInfoMode.Text = "8kHz";
                    break;

                case "3":
                    tbInfoMode.Text = "33kHz";
                    break;

                case "4":
                    tbInfoMode.Text = "Auto";
                    break;

                case "5":
                    tbInfoMode.Text = "512Hz";
                    break;

                case "6":
                    tbInfoMode.Text = "640Hz";
                    break;
                
                default:
                    tbInfoMode.Text = identity.mode;
                    break;
			}

			tbInfoSsi.Text = identity.ssi.ToString();
			tbInfoUom.Text = identity.uom;

			tbConfDateTime.Text = identity.dateAndTime.ToString();
			tbConfContact.Text = identity.contactName;
			tbConfPhoneNumber.Text = identity.contactTelephone;
			tbConfUser.Text = identity.userName;

			// A late identity after the timeout has fired still fills in the panel, even though
			// the failure message has already been shown.
			if ( connectionInProgress == true)
			{
				monitorLocatorConnect(LocatorConnectionOp.Stop);
			}

			lblLocatorTitle.Content = "iSeries Model " + identity.modelType 
                + ", Serial Number " + identity.serialNumber;
		}

		/// <summary>
		/// Reset GUI items that are disabled while not connected
		/// </summary>
		private void locatorDisconnected()
		{
			// Clear down sidbar
			gridIseriesLiveData.Visibility = Visibility.Hidden;
			spIseriesDownloadStatus.Visibility = Visibility.Hidden;
			spIseriesDownloadActions.Visibility = Visibility.Hidden;
            gridIseriesDownload.Visibility = Visibility.Hidden;
            spLocViewData.Visibility = Visibility.Hidden;

			highlightConnectedLocator();

			tbInfoModel.Text = "";
			tbInfoSerialNumber.Text = "";
			tbInfoSoftwareVersion.Text = "";
			tbInfoCalDue.Text = "";
			tbInfoBatteryLevel.Text = "";
			tbInfoDepth.Text = "";
			tbInfoEstOk.Text = "";
			tbInfoMode.Text = "";
			tbInfoSsi.Text = "";
			tbInfoUom.Text = "";

			tbConfDateTime.Text = "";
			tbConfContact.Text = "";
			tbConfPhoneNumber.Text = "";
			tbConfUser.Text = "";

			lblLocatorTitle.Content = StringTables.UiStrings.NotConn;
		}

		/// <summary>
		/// Got the list of files from a locator. Enable/disable appropriate buttons
		/// </summary>
		/// <param name="resp"></param>
		private void locatorGotFileList( FileList thelist )
		{
			setFlashingAnimation( imgEnterDownloadMode, false );
			setFlashingAnimation( imgDateSearch, false );

			if ( thelist.source == FileList.Source.LocatorFileList )
			{
				// A locator reports two file number ranges, old and new, for example "1-120 &
				// 121-300".
				tbLocatorFiles.Text = String.Format( "{0}-{1} & {2}-{3}", thelist.oldFileStart,
						thelist.oldFileEnd, thelist.newFileStart, thelist.newFileEnd );
			}

			Int32 newFileStart = 0;
			Int32 newFileEnd = 0;
			if ( thelist.source == FileList.Source.DateSearchFileList )
			{
				// If both ranges are valid, the new range wins because it is checked second. If
				// neither is, both boxes show 0, which btnDownload_Click rejects.
				if ( thelist.oldFileStart > 0 && thelist.oldFileEnd > 0 )
				{
					newFileStart = thelist.oldFileStart;
					newFileEnd = thelist.oldFileEnd;
				}
				if ( thelist.newFileStart > 0 && thelist.newFileEnd > 0 )
				{
					newFileStart = thelist.newFileStart;
					newFileEnd = thelist.newFileEnd;
				}

				tbDateDownloadFromNum.Text = newFileStart.ToString();
				tbDateDownloadToNum.Text = newFileEnd.ToString();
			}
		}

		/// <summary>
		/// Activities or singles file received. Write the file name to the queue folder (polled by another thread)
		/// </summary>
		/// <param name="thefilename"></param>
		private void locatorGotFile( string thefilename )
		{
            QueueFile newQueueFile = new QueueFile();
            newQueueFile.fileNameToQueue = thefilename;
            // The import is left to workerDbImporter through the queue folder, so a slow database
            // write never holds up the download.
            newQueueFile.write();
		}

		/// <summary>
		/// File transfer is too slow
		/// </summary>
		private void locatorCommsTimeout()
		{
			MessageBox.Show( StringTables.UiStrings.CommsTimeout, StringTables.UiStrings.Error, MessageBoxButton.OK, MessageBoxImage.Error );
		}

		/// <summary>
		/// Update status and progress of comms
		/// </summary>
		/// <param name="stat"></param>
		private void locatorCommsStatus( LocatorCommsStatus stat )
		{
			progFile.Value = stat.fileDownloadProgress;
			progOverall.Value = stat.overallDownloadProgress;

			switch ( stat.mode )
			{
				case LocatorCommsMode.Connected:
					lblStatus.Content = StringTables.UiStrings.LocatorConnected;
					break;

				case LocatorCommsMode.Connecting:
					lblStatus.Content = StringTables.UiStrings.Connecting;
					break;

				case LocatorCommsMode.InDownloadMode:
					lblStatus.Content = StringTables.UiStrings.DownloadMode;
					break;

				case LocatorCommsMode.NotConnected:
					lblStatus.Content = StringTables.UiStrings.NotConn;
					break;

				case LocatorCommsMode.RetrievingFiles:
					lblStatus.Content = StringTables.UiStrings.RetrievingLogs;
					break;

				case LocatorCommsMode.Searching:
					lblStatus.Content = StringTables.UiStrings.Searching;
					break;

				default:
					lblStatus.Content = "";
					break;
			}

			// Manage buttons when entering and exiting download mode
			if ( stat.mode == LocatorCommsMode.InDownloadMode )
			{
				// The download controls are only enabled in download mode. Modes not listed here
				// leave the enabled state as it was.
				gridIseriesDownload.IsEnabled = true;
			}

			if ( stat.mode == LocatorCommsMode.Connecting
				|| stat.mode == LocatorCommsMode.Connected
				|| stat.mode == LocatorCommsMode.NotConnected )
			{
				gridIseriesDownload.IsEnabled = false;
			}

			if ( stat.downloadComplete == true )
			{
				lblDownloadStatus.Content = String.Format(StringTables.UiStrings.DownloadComplete, stat.filesDownloaded );
                // updateFleetList is set true while a download runs and false on completion;
                // nothing in this file reads it to refresh the view.
                if (updateFleetList == true)
                {
                    // Only want to refresh the fleet view on first completion of the download loop
                    // Any later updates will have the effect of reverting a newly opened view to the fleet
                    updateFleetList = false; // we need to update the fleet list on next download
                }
            }
            else
            {
                lblDownloadStatus.Content = "";

                // unlock the fleet view to prevent reverting to fleet view mid download
                updateFleetList = true; 
            }
		}

		/// <summary>
		/// CDL Tasks clock function call back
		/// </summary>
		/// <param name="state"></param>
		private void timerCommsTick( Object sender, Object e )
		{
			currentLocator.clock();
		}
        
        /// <summary>
        /// Controls display position of a specifig column
        /// </summary>
        /// <param name="grid"></param>
        /// <param name="headerName"></param>
        /// <param name="index"></param>
        private void setDataGridColumnIndex(DataGrid grid, string headerName, int index)
        {
            try
            {
                // The headers are the DataTable column names from auto-generation. A missing
                // header is simply left alone.
                for (int i = 0; i < grid.Columns.Count; i++)
                {
                    if (grid.Columns[i].Header.ToString() == headerName)
                    {
                        grid.Columns[i].DisplayIndex = index;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Puts a list of activities into the grid
        /// </summary>
        /// <param name="serialNumber"></param>
        private void PopulateFileListGrid(string serialNumber)
        {
			Cursor oldCursor = this.Cursor;
			this.Cursor = Cursors.Wait;

			// get list of activities for the selected device
			DataTable tableFileList = DataInterface.getLocatorActivtyList(serialNumber);
            datagridFileList.ItemsSource = tableFileList.DefaultView;
            // The content grid is cleared because its rows belong to the previously selected
            // activity.
            datagridFileContent.ItemsSource = null;
            // UpdateLayout forces columns to be generated now, so the reorder and hide steps below
            // can find them.
            datagridFileList.UpdateLayout();

            // Set the columns to appropriate order
            setDataGridColumnIndex(datagridFileList, "SerialNumber", 0);
            setDataGridColumnIndex(datagridFileList, "ActivityDate", 1);
            setDataGridColumnIndex(datagridFileList, "FileIndex", 2);
            setDataGridColumnIndex(datagridFileList, "UserId", 3);
            setDataGridColumnIndex(datagridFileList, "FileLength", 4);
            setDataGridColumnIndex(datagridFileList, "TransferredBy", 5);
            setDataGridColumnIndex(datagridFileList, "Model", 6);
            setDataGridColumnIndex(datagridFileList, "TransferDateTime", 7);
            setDataGridColumnIndex(datagridFileList, "LocatorDateTime", 8);
            setDataGridColumnIndex(datagridFileList, "FirmwareVer", 9);
            setDataGridColumnIndex(datagridFileList, "FileStartAddr", 10);
            setDataGridColumnIndex(datagridFileList, "ActivityId", 11);
            setDataGridColumnIndex(datagridFileList, "ActivityName", 12);


            // Hide the ActivityId and ActivityName columns because user has no need for such information
            foreach (DataGridColumn column in datagridFileList.Columns)
            {
                if (column.Header.ToString() == "ActivityId")
                {
                    column.Visibility = Visibility.Hidden;
                }

                if (column.Header.ToString() == "ActivityName")
                {
                    column.Visibility = Visibility.Hidden;
                }
            }

            this.Cursor = oldCursor;
        }

        /// <summary>
        /// List of log entries that match the selected activity
        /// </summary>
        /// <param name="activityId"></param>
        private void PopulateFileContentGrid(long activityId)
        {
			Cursor oldCursor = this.Cursor;
			this.Cursor = Cursors.Wait;

			// get list of activities for the selected device
			DataTable tableFileList = DataInterface.getLocatorActivtyContentList(activityId);
            datagridFileContent.ItemsSource = tableFileList.DefaultView;
            datagridFileContent.UpdateLayout();

            // Hide the LogId and ActivityId, Altitude columns because user has no need for such information
            foreach (DataGridColumn column in datagridFileContent.Columns)
            {
                if (column.Header.ToString() == "LogId")
                {
                    column.Visibility = Visibility.Hidden;
                }

                if (column.Header.ToString() == "ActivityId")
                {
                    column.Visibility = Visibility.Hidden;
                }

                if (column.Header.ToString() == "Altitude")
                {
                    column.Visibility = Visibility.Hidden;
                }
            }

			this.Cursor = oldCursor;
		}

        /// <summary>
        /// Culture variation in datetime formatting
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnAutoGeneratingColumn( object sender, DataGridAutoGeneratingColumnEventArgs e )
        {
            DateTimeFormatInfo info = Thread.CurrentThread.CurrentUICulture.DateTimeFormat;

            // Dates use the UI culture's short date plus long time. ActivityDate shows the date
            // only.
            if (e.PropertyType == typeof(DateTime))
            {
                (e.Column as DataGridTextColumn).Binding.StringFormat = info.ShortDatePattern
                    + " " + info.LongTimePattern;

                if (e.Column.Header.ToString() == "ActivityDate")
                {
                    (e.Column as DataGridTextColumn).Binding.StringFormat = info.ShortDatePattern;
                }
            }
        }

        /// <summary>
        /// A row was selected in the datagridFileList
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void datagridFileList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (datagridFileList.SelectedItem == null)
            {
                return;
            }

            // Switch to content view
            {
                try
                {
                    long activityId;
                    // A value that is not a number parses to activity id 0.
                    long.TryParse(((DataRowView)datagridFileList.SelectedItem)["ActivityId"].ToString(), out activityId);
                    PopulateFileContentGrid(activityId);
                }
                catch (Exception theException)
                {
					ErrorLogger.log("datagridFileList_SelectionChanged", ErrorLogger.LogType.Exception, theException.Message);
                }
            }
        }

		/// <summary>
		/// Button press to download
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void btnEnterDownloadMode_Click( object sender, RoutedEventArgs e )
		{
			setFlashingAnimation( imgEnterDownloadMode, true );
			currentLocator.enterDownloadMode();
		}

		/// <summary>
		/// Button press to download files or all files
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void btnDownload_Click( object sender, RoutedEventArgs e )
		{
			currentLocator.setTransferredByName(tbTransferredBy.Text);
			
			int fileStart;
			int fileEnd;
			
			// Download a range of files
			if ( rbFileRange.IsChecked == true )
			{
				Int32.TryParse( tbDownloadFromNum.Text, out fileStart );
				Int32.TryParse( tbDownloadToNum.Text, out fileEnd );

				// TryParse gives 0 for text that is not a number, so empty or non-numeric boxes
				// are rejected here. The order of start and end is not checked.
				if ( fileStart <= 0 || fileEnd <= 0 )
				{
					MessageBox.Show( StringTables.UiStrings.InvalidFileNumbers, StringTables.UiStrings.Error, MessageBoxButton.OK, MessageBoxImage.Error );
					return;
				}

				currentLocator.getRangeOfFiles( fileStart, fileEnd );
				return;
			}

			// Download range from a date of files
			if ( rbSelectedDate.IsChecked == true )
			{
				Int32.TryParse( tbDateDownloadFromNum.Text, out fileStart );
				Int32.TryParse( tbDateDownloadToNum.Text, out fileEnd );

				if ( fileStart <= 0 || fileEnd <= 0 )
				{
					// These boxes are filled by locatorGotFileList after a date search, or typed
					// in by hand.
					MessageBox.Show( StringTables.UiStrings.InvalidFileNumbers, StringTables.UiStrings.Error, MessageBoxButton.OK, MessageBoxImage.Error );
					return;
				}

				currentLocator.getRangeOfFiles( fileStart, fileEnd );
				return;
			}

			if ( rbAllFiles.IsChecked == true )
			{
				currentLocator.getAllFiles();
			}
		}

		/// <summary>
		/// Button press to download
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void btnAbortDownload_Click( object sender, RoutedEventArgs e )
		{
			setFlashingAnimation( imgEnterDownloadMode, false );
			setFlashingAnimation( imgDateSearch, false );
			currentLocator.abortDownload();
		}

		/// <summary>
		/// Export to csv
		/// </summary>
		/// <param name="fileName"></param>
		/// <param name="extension"></param>
		/// <param name="filter"></param>
		/// <returns></returns>
		private bool getExportFileName( ref string fileName, string extension, string filter )
		{
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.FileName = fileName;
            saveFileDialog.DefaultExt = extension;
			saveFileDialog.Filter = filter;

			bool? dialogResult = saveFileDialog.ShowDialog();
			
			// A closed or cancelled dialog both count as no file chosen.
			if ( dialogResult == null || dialogResult == false )
			{
				return false;
			}

			fileName = saveFileDialog.FileName;
			return true;
		}

		/// <summary>
		/// Export to google map
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void exportGoogleHtml_Click( object sender, RoutedEventArgs e )
		{
			// Line is the default if the sender matches none of the three menu items.
			IseriesFile.GooglePointType pointType = IseriesFile.GooglePointType.Line;
			if ( sender == exportGoogleHtmlCircles )
			{
				pointType = IseriesFile.GooglePointType.Circle;
			}
			if ( sender == exportGoogleHtmlFlags )
			{
				pointType = IseriesFile.GooglePointType.Flag;
			}
			if ( sender == exportGoogleHtmlLine )
			{
				pointType = IseriesFile.GooglePointType.Line;
			}

			if ( datagridFileList.SelectedItem == null )
			{
				MessageBox.Show( StringTables.UiStrings.NoLogFileSelected, StringTables.UiStrings.Error, MessageBoxButton.OK, MessageBoxImage.Error );
				return;
			}

			try
			{
				// Get selected row values
				var activityName = ((DataRowView)datagridFileList.SelectedItem)["ActivityName"].ToString();
				long activityId;
				long.TryParse(((DataRowView)datagridFileList.SelectedItem)["ActivityId"].ToString(), out activityId);

				// Assemble full iseries class and then export to selected format
				IseriesFile theFile = DataInterface.createIseriesFileFromDb(activityId);

                // Open a dialog
				string fileName = activityName + ".html";
				
				if ( getExportFileName( ref fileName, ".html", "HTML documents |*.html;*.htm" ) == false )
				{
					return;
				}

				ExportResult resp = theFile.writeGoogleHtmlFile(fileName, pointType);

				if ( resp == ExportResult.Ok )
				{
					// The exported HTML is opened in the default browser. GPX is not opened.
					System.Diagnostics.Process.Start( fileName );
				}

				if ( resp == ExportResult.NoGpsData )
				{
					MessageBox.Show( StringTables.UiStrings.NoGpsData, StringTables.UiStrings.Error, MessageBoxButton.OK, MessageBoxImage.Error );
				}

				if ( resp == ExportResult.Exception )
				{
					MessageBox.Show( StringTables.UiStrings.ErrorWriting, StringTables.UiStrings.Error, MessageBoxButton.OK, MessageBoxImage.Error );
				}
			} catch ( Exception theException )
			{
				ErrorLogger.log("exportGoogleHtml_Click", ErrorLogger.LogType.Exception, theException.Message);
			}
		}

		/// <summary>
		/// Export one file to gpx
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void exportGpx_Click( object sender, RoutedEventArgs e )
		{
			if ( datagridFileList.SelectedItem == null )
			{
				MessageBox.Show( StringTables.UiStrings.NoLogFileSelected, StringTables.UiStrings.Error, MessageBoxButton.OK, MessageBoxImage.Error );
				return;
			}

			try
			{
				// Get selected row values
				var activityName = ( (DataRowView)datagridFileList.SelectedItem )["ActivityName"].ToString();
				long activityId;
				long.TryParse( ( (DataRowView)datagridFileList.SelectedItem )["ActivityId"].ToString(), out activityId );

				// Assemble full iseries class and then export to selected format
				IseriesFile theFile = DataInterface.createIseriesFileFromDb( activityId );

				string fileName = activityName + ".gpx";
				
				if ( getExportFileName( ref fileName, ".gpx", "GPX documents |*.gpx" ) == false )
				{
					return;
				}

				ExportResult resp = theFile.writeGpxFile(fileName);

				if ( resp == ExportResult.Ok )
				{
					return;
				}

				if ( resp == ExportResult.NoGpsData )
				{
					MessageBox.Show( StringTables.UiStrings.NoGpsData, StringTables.UiStrings.Error, MessageBoxButton.OK, MessageBoxImage.Error );
				}

				if ( resp == ExportResult.Exception )
				{
					MessageBox.Show( StringTables.UiStrings.ErrorWriting, StringTables.UiStrings.Error, MessageBoxButton.OK, MessageBoxImage.Error );
				}

			} catch ( Exception theException )
			{
				ErrorLogger.log("exportGpx_Click", ErrorLogger.LogType.Exception, theException.Message);
			}
		}

		/// <summary>
		/// Export one file to kml
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void exportKml_Click( object sender, RoutedEventArgs e )
		{
			if ( datagridFileList.SelectedItem == null )
			{
				MessageBox.Show( StringTables.UiStrings.NoLogFileSelected, StringTables.UiStrings.Error, MessageBoxButton.OK, MessageBoxImage.Error );
				return;
			}

			try
			{
				// Get selected row values
				var activityName = ((DataRowView)datagridFileList.SelectedItem)["ActivityName"].ToString();
				long activityId;
				long.TryParse(((DataRowView)datagridFileList.SelectedItem)["ActivityId"].ToString(), out activityId);

				// Assemble full iseries class and then export to selected format
				IseriesFile theFile = DataInterface.createIseriesFileFromDb(activityId); 

				string fileName = activityName + ".kml";
				
				if ( getExportFileName( ref fileName, ".kml", "KML documents |*.kml" ) == false )
				{
					return;
				}

				ExportResult resp = theFile.writeKmlFile(fileName);

				if ( resp == ExportResult.Ok )
				{
					System.Diagnostics.Process.Start( fileName );
					return;
				}

				if ( resp == ExportResult.NoGpsData )
				{
					MessageBox.Show( StringTables.UiStrings.NoGpsData, StringTables.UiStrings.Error, MessageBoxButton.OK, MessageBoxImage.Error );
				}

				if ( resp == ExportResult.Exception )
				{
					MessageBox.Show( StringTables.UiStrings.ErrorWriting, StringTables.UiStrings.Error, MessageBoxButton.OK, MessageBoxImage.Error );
				}

			} catch ( Exception theException )
			{
				ErrorLogger.log("exportKml_Click", ErrorLogger.LogType.Exception, theException.Message);
			}
		}

		/// <summary>
		/// List the customer formats for the csv menu
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void menuExportCsv_SubmenuOpened( object sender, RoutedEventArgs e )
		{
			// Clear the export menu first
			menuitemCustomCsv.Items.Clear();

			// Add custom formats
			string[] formats = CustomCsv.getCustomCsvFormats();

			foreach ( string item in formats )
			{
				MenuItem menuItem = new MenuItem();
				menuItem.Header = item;
				menuItem.Click += new RoutedEventHandler( exportCustomCsv_Click );
				menuitemCustomCsv.Items.Add( menuItem );
			}

			// If no formats
			if ( formats.Length == 0 )
			{
				MenuItem noneItem = new MenuItem();
				noneItem.Header = "[Create a format first]";
				noneItem.IsEnabled = false;
				menuitemCustomCsv.Items.Add( noneItem );
			}
		}

		/// <summary>
		/// Export to a given csv format
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void exportCustomCsv_Click( object sender, RoutedEventArgs e )
		{
			if ( datagridFileList.SelectedItem == null )
			{
				MessageBox.Show( StringTables.UiStrings.NoLogFileSelected, StringTables.UiStrings.Error, MessageBoxButton.OK, MessageBoxImage.Error );
				return;
			}

			try
			{
				// Get selected row values
				var activityName = ( (DataRowView)datagridFileList.SelectedItem )["ActivityName"].ToString();
				long activityId;
				long.TryParse( ( (DataRowView)datagridFileList.SelectedItem )["ActivityId"].ToString(), out activityId );

				// Assemble full iseries class and then export to selected format
				IseriesFile theFile = DataInterface.createIseriesFileFromDb( activityId );

				// Get the custom format
				var menuItem = (MenuItem)sender;
				string formatName = menuItem.Header.ToString();
				CustomCsvFormat theFormat = new CustomCsvFormat();
				CustomCsv.Result openStatus = CustomCsv.readCustomCsvFormat(formatName, ref theFormat);

				if ( openStatus != CustomCsv.Result.Ok )
				{
					if ( openStatus == CustomCsv.Result.IncorrectHeader )
					{
						// Each failure result gets its own message; any other result code returns
						// without a message.
						MessageBox.Show( String.Format( "{0}. {1}", StringTables.UiStrings.FailedReadFormat, StringTables.UiStrings.IncorrectHeader ), StringTables.UiStrings.Error, MessageBoxButton.OK, MessageBoxImage.Error );
					}
					if ( openStatus == CustomCsv.Result.EmptyFile )
					{
						MessageBox.Show( String.Format( "{0}. {1}", StringTables.UiStrings.FailedReadFormat, StringTables.UiStrings.FileEmpty ), StringTables.UiStrings.Error, MessageBoxButton.OK, MessageBoxImage.Error );
					}
					if ( openStatus == CustomCsv.Result.Exception )
					{
						MessageBox.Show( String.Format( "{0}. {1}", StringTables.UiStrings.FailedReadFormat, StringTables.UiStrings.Exception ), StringTables.UiStrings.Exception, MessageBoxButton.OK, MessageBoxImage.Error );
					}

					return;
				}

				// Write out the csv
				string fileName = activityName + "_custom.csv";

				if ( getExportFileName( ref fileName, ".csv", "CSV documents |*.csv" ) == false )
				{
					return;
				}

				ExportResult resp = theFile.writeCustomCsvFile(fileName, theFormat);

				if ( resp == ExportResult.Ok )
				{
					System.Diagnostics.Process.Start( fileName );
					return;
				}

				if ( resp == ExportResult.NoGpsData )
				{
					MessageBox.Show( StringTables.UiStrings.NoGpsData, StringTables.UiStrings.Error, MessageBoxButton.OK, MessageBoxImage.Error );
				}

				if ( resp == ExportResult.Exception )
				{
					MessageBox.Show( StringTables.UiStrings.ErrorWriting, StringTables.UiStrings.Error, MessageBoxButton.OK, MessageBoxImage.Error );
				}
			} catch ( Exception theException )
			{
				ErrorLogger.log("exportCustomCsv_Click", ErrorLogger.LogType.Exception, theException.Message);
			}
		}

		/// <summary>
		/// Display the csv format editing window
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void modifyCustomCsv_Click( object sender, RoutedEventArgs e )
		{
			// Display the csv format editing window
            CsvFormatEdit csvFormatEdit = new CsvFormatEdit();
            csvFormatEdit.ShowDialog();
		}

		/// <summary>
		/// Send file to cabletracks server
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void menuitemTransferToLSM_Click( object sender, RoutedEventArgs e )
		{
			if ( datagridFileList.SelectedItem == null )
			{
				MessageBox.Show( StringTables.UiStrings.NoLogFileSelected, StringTables.UiStrings.Error, MessageBoxButton.OK, MessageBoxImage.Error );
				return;
			}

			try
			{
				// Get selected row values
				var activityName = ( (DataRowView)datagridFileList.SelectedItem )["ActivityName"].ToString();
				long activityId;
				long.TryParse( ( (DataRowView)datagridFileList.SelectedItem )["ActivityId"].ToString(), out activityId );

				// Assemble full iseries class and then export to selected format
				IseriesFile theFile = DataInterface.createIseriesFileFromDb( activityId );
				string data;

				// Get as csv string
				data = theFile.getCsvFileString();
				
				// Send FileStream to server
				cableTracksLink.setStartCode(txtStartCode.Text);
				cableTracksLink.setSenderName(txtSenderName.Text);
				cableTracksLink.setSenderDepartment(txtSenderDepartment.Text);
				cableTracksLink.setUserName(txtUserName.Text);
				// SelectedValue is null before the department list has loaded; the
				// NullReferenceException is logged and shown by the catch.
				cableTracksLink.setUserDepartment(comboUserDept.SelectedValue.ToString());
				cableTracksLink.setSerialNumber(theFile.serialNumber);

				// Write csv to a stream
                byte[] fileData = Encoding.ASCII.GetBytes(data);
                MemoryStream stream = new MemoryStream(fileData);
                string uploadName = activityName + ".csv";
                
				cableTracksLink.setFileName(uploadName);
				cableTracksLink.setFileStream(stream);
				cableTracksLink.uploadLogFileStream();
			} catch ( Exception theException )
			{
				ErrorLogger.log("menuitemTransferToLSM_Click", ErrorLogger.LogType.Exception, theException.Message);
				MessageBox.Show( theException.Message, StringTables.UiStrings.LsmError, MessageBoxButton.OK, MessageBoxImage.Error );
			}
		}

		/// <summary>
		/// Search for a range of files based on online communication and date, then populate download file range
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void btnDateSearch_Click( object sender, RoutedEventArgs e )
		{
			setFlashingAnimation( imgDateSearch, true );
			// Checking the date option lets Download use the range this search fills in.
			rbSelectedDate.IsChecked = true;

			DateTime? selectedDate = datepickerDownloadFromDate.SelectedDate;
			if ( selectedDate != null )
			{
				DateTime dateToSearch = (DateTime)selectedDate;

				// The resulting range arrives through locatorGotFileList with the source
				// DateSearchFileList.
				currentLocator.getFileRangeForDate( dateToSearch );
			}
			else
			{
				MessageBox.Show( StringTables.UiStrings.SelectDate, StringTables.UiStrings.Error, MessageBoxButton.OK, MessageBoxImage.Error );
			}
		}

		/// <summary>
		/// Open and import a csv
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void btnImportFileToDb_Click( object sender, RoutedEventArgs e )
		{
			string fileName = "*.csv";
			Cursor oldCursor = this.Cursor;

			// Warn if import is running
			if ( importInProgress )
			{
				MessageBox.Show( StringTables.UiStrings.ImportInProgress, StringTables.UiStrings.Information, MessageBoxButton.OK, MessageBoxImage.Information );
				return;
			}

			// Get file from the user
			if ( DataInterface.getOpenFileName( ref fileName, "*.csv", "Text documents (.csv)|*.csv" ) == false )
			{
				return;
			}

			// As this might take a while use wait cursor
			this.Cursor = Cursors.Wait;

			// Import file to database
			if ( DataInterface.importCsvFileToDatabase( fileName ) == true )
			{
				MessageBox.Show( StringTables.UiStrings.SuccessImport, StringTables.UiStrings.Information, MessageBoxButton.OK, MessageBoxImage.Information );
			} else
			{
				MessageBox.Show( StringTables.UiStrings.FailedImport, StringTables.UiStrings.Error, MessageBoxButton.OK, MessageBoxImage.Error );
			}

			// Restore original cursor
			this.Cursor = oldCursor;
			// The tree is refreshed on the next worker timer tick, not straight away.
			refreshFleetTree = true;
		}

		/// <summary>
		/// Worker thread for sending files
		/// </summary>
		/// <param name="folderName"></param>
		public void sendFolderToDb(Object folderName)
		{
			int successTotal = 0;
			int failTotal = 0;

			// Set import flag
			setFlashingAnimation( imgFleetLocators, true );
			// importInProgress is a plain bool shared with the UI thread. The import buttons only
			// check it; they do not lock anything.
			importInProgress = true;
			// The *.CSV pattern is not case-sensitive on Windows, so .csv files match as well.
			var files = Directory.GetFiles(folderName + "\\", "*.CSV");

			// Import all csv files in user selected folder
			foreach ( string nextFile in files )
			{
				if ( DataInterface.importCsvFileToDatabase( nextFile ) )
				{
					successTotal++;
				} else
				{
					failTotal++;
				}
			}

			// Reset import flag
			importInProgress = false;
			setFlashingAnimation( imgFleetLocators, false );

			// MessageBox.Show runs on this background thread, so the box has no owner window.
			MessageBox.Show( String.Format( StringTables.UiStrings.FilesDbImpCount, successTotal, failTotal ),
				StringTables.UiStrings.Information, MessageBoxButton.OK, MessageBoxImage.Information );

			refreshFleetTree = true;
		}

		/// <summary>
		/// Open and import a folder full of csv's
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void btnImportFolderToDb_Click( object sender, RoutedEventArgs e )
		{
			string folderName = logFileDestination;
			Cursor oldCursor = this.Cursor;

			// Warn if import is running
			if ( importInProgress )
			{
				MessageBox.Show( StringTables.UiStrings.ImportInProgress, StringTables.UiStrings.Information, MessageBoxButton.OK, MessageBoxImage.Information );
				return;
			}

			// Get file from the user
			if ( FolderBrowser.showDialogue( ref folderName, false ) == false )
			{
				return;
			}

			// As this might take a while use wait cursor
			this.Cursor = Cursors.Wait;

			// Now start a thead to call that same import function for each csv
			Thread theThread = new Thread( sendFolderToDb );
			theThread.Start( folderName );

			// Restore original cursor
			this.Cursor = oldCursor;
		}

		/// <summary>
		/// Callback with sender information
		/// </summary>
		/// <param name="resp"></param>
		private void senderInformationEventHandler( SenderInformation resp )
		{
			if ( resp.ResponseCode != ResponseCode.Ok )
			{
				MessageBox.Show( resp.ResponseCode.ToString(), StringTables.UiStrings.LsmError, MessageBoxButton.OK, MessageBoxImage.Error );
				ErrorLogger.log("senderInformationEventHandler", ErrorLogger.LogType.Information, resp.ResponseCode.ToString());
				return;
			}

            try
            {
                displayDepartmentList(resp);

                // Only the first department's upload frequency is used. It drives the overdue
                // colouring in datagridFleet_LoadingRow. An empty list throws and is logged.
                lsmFrequencyCode = resp.Departments[0].UploadFrequency;
                displayFrequency(resp.Departments[0].UploadFrequency.ToString());
            }
            catch (Exception theException)
            {
				ErrorLogger.log("senderInformationEventHandler", ErrorLogger.LogType.Exception, theException.Message);
			}
		}

		/// <summary>
		/// Callback with fleet information
		/// </summary>
		/// <param name="resp"></param>
		private void locatorInformationEventHandler( LocatorInformation resp )
		{
			if ( resp.ResponseCode != ResponseCode.Ok )
			{
				MessageBox.Show( resp.ResponseCode.ToString(), StringTables.UiStrings.LsmError, MessageBoxButton.OK, MessageBoxImage.Error );
				ErrorLogger.log("locatorInformationEventHandler", ErrorLogger.LogType.Information, resp.ResponseCode.ToString());
				return;
			}

			displayFleetStatus( resp );
		}

		/// <summary>
		/// Callback with upload acknowledgement
		/// </summary>
		/// <param name="resp"></param>
		private void uploadLogFileEventHandler( UploadReply resp )
		{
			if ( resp.ResponseCode != ResponseCode.Ok )
			{
				ErrorLogger.log("uploadLogFileEventHandler", ErrorLogger.LogType.Information, resp.ResponseCode.ToString());
				return;
			}

			// Only the latest successful upload id is kept; btnLsmGetStatus_Click queries that id,
			// or 0 if there has been none.
			lastProcessId = resp.Process.ID;

			ErrorLogger.log("uploadLogFileEventHandler", ErrorLogger.LogType.Information, string.Format(StringTables.UiStrings.UploadOk, resp.Process.ID ));
		}

		/// <summary>
		/// Callback with process status
		/// </summary>
		/// <param name="resp"></param>
		private void processStatusEventHandler( ProcessStatusReply resp )
		{
			if ( resp.ResponseCode != ResponseCode.Ok )
			{
				MessageBox.Show( resp.ResponseCode.ToString(), StringTables.UiStrings.LsmError, MessageBoxButton.OK, MessageBoxImage.Error );
				ErrorLogger.log("processStatusEventHandler", ErrorLogger.LogType.Information, resp.ResponseCode.ToString());
				return;
			}

			MessageBox.Show( string.Format( StringTables.UiStrings.LastUploadStatus, resp.Process.Status),
				StringTables.UiStrings.LsmInfo, MessageBoxButton.OK, MessageBoxImage.Information );
		}

		/// <summary>
		/// Configure cable tracks link
		/// </summary>
		private void SetUpWebComms()
		{
			// chkLsmEnableUse_Click calls this each time the box is ticked, so the handlers are
			// added on the first call only.
			if ( Properties.Settings.Default.LsmEnableUse == true )
			{
				// Web link from the LsmUrl setting
				cableTracksLink.setUrl(Properties.Settings.Default.LsmUrl);

				// Callbacks
				if ( !cableTracksHandlersAdded )
				{
					cableTracksLink.addSenderInformationEventHandler( new CableTracksComms.SenderInformationDelegate( senderInformationEventHandler ) );
					cableTracksLink.addLocatorInformationEventHandler( new CableTracksComms.LocatorInformationDelegate( locatorInformationEventHandler ) );
					cableTracksLink.addUploadLogFileEventHandler( new CableTracksComms.UploadLogFileDelegate( uploadLogFileEventHandler ) );
					cableTracksLink.addProcessStatusEventHandler( new CableTracksComms.ProcessStatusDelegate( processStatusEventHandler ) );
					cableTracksHandlersAdded = true;
				}

				// Automatically retrieve fleet information
				getLsmSenderInformation();
			}
		}

		/// <summary>
		/// Update freq
		/// </summary>
		/// <param name="freq"></param>
		private void displayFrequency( string freq )
		{
			// Server replies may arrive on another thread, so the update is sent to the UI thread
			// with Invoke.
			if (!lblFrequency.Dispatcher.CheckAccess())
			{
				lblFrequency.Dispatcher.Invoke(
					System.Windows.Threading.DispatcherPriority.Normal,
					new Action(
						delegate ()
						{
							lblFrequency.Content = "(Frequency: " + freq + ")";
						}
				));
				return;
			} else
			{
				lblFrequency.Content = "(Frequency: " + freq + ")";
			}
		}

		/// <summary>
		/// Display list of cabletracks departments
		/// </summary>
		private void displayDepartmentList( SenderInformation senderInfo )
		{
			if (!comboUserDept.Dispatcher.CheckAccess())
			{
				comboUserDept.Dispatcher.Invoke(
					System.Windows.Threading.DispatcherPriority.Normal,
					new Action(
						delegate ()
						{
							// Read before the refresh, whose selections save to the setting
							string savedDept = Properties.Settings.Default.LsmUserDepartment;

							// Refresh list
							comboUserDept.Items.Clear();
							foreach (Department nextDept in senderInfo.Departments)
							{
								comboUserDept.Items.Add(nextDept.Name);
								// Setting the index on each pass leaves the first department
								// selected until the saved department is found below.
								comboUserDept.SelectedIndex = 0;
							}

							// Select previous setting if available
							foreach (string item in comboUserDept.Items)
							{
								if (item == savedDept)
								{
									comboUserDept.SelectedItem = item;
								}
							}
						}
				));
				return;
			} else
			{
				// Read before the refresh, whose selections save to the setting
				string savedDept = Properties.Settings.Default.LsmUserDepartment;

				// Refresh list
				comboUserDept.Items.Clear();
				foreach ( Department nextDept in senderInfo.Departments )
				{
					comboUserDept.Items.Add( nextDept.Name );
					comboUserDept.SelectedIndex = 0;
				}

				// Select previous setting if available
				foreach ( string item in comboUserDept.Items )
				{
					if ( item == savedDept )
					{
						comboUserDept.SelectedItem = item;
					}
				}
			}
		}

		/// <summary>
		/// Update grid from a JSON structure
		/// </summary>
		/// <param name="fleetStatus"></param>
		private void populateFleetGrid( LocatorInformation fleetStatus )
		{
			// One FleetDetail per device. A device whose User is null throws here.
			FleetDetail[] fleetList = new FleetDetail[fleetStatus.Devices.Count];

			for (int i = 0; i < fleetStatus.Devices.Count; i++ )
			{
				fleetList[i] = new FleetDetail();
				fleetList[i].Serial = fleetStatus.Devices[i].Serial;
				fleetList[i].UTCLastUpload = fleetStatus.Devices[i].UTCLastUpload;
				fleetList[i].Name = fleetStatus.Devices[i].User.Name;
				fleetList[i].Department = fleetStatus.Devices[i].User.Department;
			}

			datagridFleet.ItemsSource = fleetList;
		}

		/// <summary>
		/// Display fleet information in datagrid
		/// </summary>
		/// <param name="fleetStatus"></param>
		private void displayFleetStatus( LocatorInformation fleetStatus )
		{
            // Check for call from diferent thread context
            if (!datagridFleet.Dispatcher.CheckAccess())
            {
                datagridFleet.Dispatcher.Invoke(
                    DispatcherPriority.Normal,
                    new Action(
                        delegate ()
                        {
                            populateFleetGrid(fleetStatus);
                        }
                ));
                return;
            }
            else
            {
                this.populateFleetGrid(fleetStatus);
            }
        }

		/// <summary>
		/// Change background if overdue
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void datagridFleet_LoadingRow( object sender, DataGridRowEventArgs e )
		{
			try
			{
				FleetDetail row = e.Row.Item as FleetDetail;
				if ( row != null )
				{
					DateTime lastUpload = new DateTime();
					// An upload date that does not parse stays DateTime.MinValue, so that row
					// counts as overdue.
					DateTime.TryParse( row.UTCLastUpload, out lastUpload );
					TimeSpan daysSinceUpload = DateTime.Now - lastUpload;

					// Rows are red past 7 days for weekly, 30 for monthly and 90 for quarterly
					// frequencies. Any other code gives no colouring.
					if ( lsmFrequencyCode == FrequencyCode.Weekly || lsmFrequencyCode == FrequencyCode.WeeklyWithReminder )
					{
						if ( daysSinceUpload.Days > 7 )
						{
							e.Row.Background = Brushes.Red;
						}
					}

					if ( lsmFrequencyCode == FrequencyCode.Monthly || lsmFrequencyCode == FrequencyCode.MonthlyWithReminder )
					{
						if ( daysSinceUpload.Days > 30 )
						{
							e.Row.Background = Brushes.Red;
						}
					}

					if ( lsmFrequencyCode == FrequencyCode.Quarterly || lsmFrequencyCode == FrequencyCode.QuarterlyWithReminder )
					{
						if ( daysSinceUpload.Days > 90 )
						{
							e.Row.Background = Brushes.Red;
						}
					}
				}
			} catch ( Exception theException )
			{
				ErrorLogger.log("datagridFleet_LoadingRow", ErrorLogger.LogType.Exception, theException.Message);
			}
		}

		/// <summary>
		/// Get sender information from the server
		/// </summary>
		private void getLsmSenderInformation()
		{
			cableTracksLink.setStartCode(txtStartCode.Text);
			cableTracksLink.setSenderName(txtSenderName.Text);
			cableTracksLink.setSenderDepartment(txtSenderDepartment.Text);

            // Note: Won't return any information if this fails
            cableTracksLink.getSenderInformation();
		}

		/// <summary>
		/// Button press
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void btnChangeLsmSender_Click( object sender, RoutedEventArgs e )
		{

            LsmSenderWindow lsmSenderWindow = new LsmSenderWindow(txtStartCode.Text);

			// On OK the settings are changed in memory; they are written to disk in
			// saveApplicationSettings.
			if ( lsmSenderWindow.ShowDialog() == true )
			{
				txtStartCode.Text = lsmSenderWindow.startCode;
				txtSenderName.Text = lsmSenderWindow.senderName;
				txtSenderDepartment.Text = lsmSenderWindow.senderDepartment;

				Properties.Settings.Default.LsmStartCode = txtStartCode.Text;
				Properties.Settings.Default.LsmSenderName = txtSenderName.Text;
				Properties.Settings.Default.LsmSenderDepartment = txtSenderDepartment.Text;

				// The department list and frequency are fetched again for the new sender.
				getLsmSenderInformation();
			}
		}

		/// <summary>
		/// Button press
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void txtUserName_TextChanged( object sender, TextChangedEventArgs e )
		{
			// Save as default
			Properties.Settings.Default.LsmUserName = txtUserName.Text;
		}

		/// <summary>
		/// Button press
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void comboUserDept_SelectionChanged( object sender, SelectionChangedEventArgs e )
		{
			// Save as default
			if ( comboUserDept.SelectedItem != null )
			{
				Properties.Settings.Default.LsmUserDepartment = comboUserDept.SelectedItem.ToString();
			}
		}

		/// <summary>
		/// Request for latest fleet information for a locator
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void btnLocatorInfo_Click( object sender, RoutedEventArgs e )
		{
			if ( txtSerialNumber.Text == "" )
			{
				return;
			}

			cableTracksLink.setStartCode(txtStartCode.Text);
			cableTracksLink.setSerialNumber(txtSerialNumber.Text);
			cableTracksLink.setSenderName(txtSenderName.Text);
			cableTracksLink.setSenderDepartment(txtSenderDepartment.Text);
			cableTracksLink.getLocatorInformation();
		}

		/// <summary>
		/// Request for latest fleet information for all locators
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void btnLocatorInfoAll_Click( object sender, RoutedEventArgs e )
		{
			cableTracksLink.setStartCode(txtStartCode.Text);
			cableTracksLink.setSerialNumber("All");
			cableTracksLink.setSenderName(txtSenderName.Text);
			cableTracksLink.setSenderDepartment(txtSenderDepartment.Text);
			cableTracksLink.getLocatorInformation();
		}        

		/// <summary>
		/// File uploading loop
		/// </summary>
		/// <param name="upload"></param>
		/// <returns></returns>
		private bool sendFilesToLsm( LsmFileUpload upload )
		{
			foreach ( string nextFile in upload.fileNames )
			{
				try
				{
					var filename = Path.GetFileName( nextFile );
					// Files must be named "SN" plus a 6-character serial, for example
					// SN123456_x.csv gives serial 123456. The first bad name stops the remaining
					// files.
					if ( filename.Substring( 0, 2 ).ToUpper() != "SN" || filename.Length < 8 )
					{
						return false;
					}

					// The serial is taken from characters 3 to 8 of the file name, not from the
					// file contents.
					string serial = filename.Substring( 2, 6 );

					cableTracksLink.setStartCode(upload.startCode);
					cableTracksLink.setSenderName(upload.senderName);
					cableTracksLink.setSenderDepartment(upload.senderDepartment);

					cableTracksLink.setUserName(upload.userName);
					cableTracksLink.setUserDepartment(upload.userDept);

					cableTracksLink.setSerialNumber(serial);
					cableTracksLink.setFileName(nextFile);

					// The stream is handed to cableTracksLink; it is not closed in this method.
					FileStream stream = new FileStream( nextFile, FileMode.Open, FileAccess.Read );
					cableTracksLink.setFileStream(stream);
                    
                    cableTracksLink.uploadLogFileStream();
				}
				catch ( Exception theException )
				{
					ErrorLogger.log("sendFilesToLsm", ErrorLogger.LogType.Exception, theException.Message);
				}
			}

			return true;
		}
                
		/// <summary>
		/// Button press to upload a file to cable tracks
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void btnLsmUploadFile_Click( object sender, RoutedEventArgs e )
		{
			try
			{
				// Get file from the user
				string fileName = "*.csv";
				if ( DataInterface.getOpenFileName( ref fileName, "*.csv", "Text documents (.csv)|*.csv" ) == false )
				{
					return;
				}

				// Dissassemble filepath into components
				string[] fileList = { fileName };

				LsmFileUpload upload = new LsmFileUpload();
				upload.startCode = txtStartCode.Text;
				upload.senderName = txtSenderName.Text;
				upload.senderDepartment = txtSenderDepartment.Text;
				upload.userName = txtUserName.Text;
				upload.userDept = comboUserDept.SelectedValue.ToString();
				upload.fileNames = fileList;

				// Upload the selected file
				sendFilesToLsm( upload );
			} catch ( Exception theException )
			{
				ErrorLogger.log("btnLsmUploadFile_Click", ErrorLogger.LogType.Exception, theException.Message);
				MessageBox.Show( theException.Message, StringTables.UiStrings.LsmError, MessageBoxButton.OK, MessageBoxImage.Error );
			}
		}

		/// <summary>
		/// Upload entire file (non thread safe)
		/// </summary>
		/// <param name="fileName"></param>
		private bool TransferFileToLsm( string fileName )
		{
			try
			{
				string[] fileList = { fileName };

				LsmFileUpload upload = new LsmFileUpload();
				// Settings are used instead of controls because this runs on the worker thread,
				// which cannot read WPF controls.
				upload.startCode = Properties.Settings.Default.LsmStartCode;
				upload.senderName = Properties.Settings.Default.LsmSenderName;
				upload.senderDepartment = Properties.Settings.Default.LsmSenderDepartment;
				upload.userName = Properties.Settings.Default.LsmUserName;
				upload.userDept = Properties.Settings.Default.LsmUserDepartment;
				upload.fileNames = fileList;

				// Upload the file
				sendFilesToLsm( upload );
			} catch ( Exception theException )
			{
				ErrorLogger.log("TransferFileToLsm", ErrorLogger.LogType.Exception, theException.Message);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Thread worker
		/// </summary>
		/// <param name="upload"></param>
		public void workerSendFilesToLsm( Object upload )
		{
			// The upload is copied from the controls on the UI thread before the thread starts, so
			// the worker never reads controls.
			sendFilesToLsm( (LsmFileUpload)upload );
		}

		/// <summary>
		/// Button press to upload a folder of files to cable tracks
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void btnLsmUploadFolder_Click( object sender, RoutedEventArgs e )
		{
			try
			{
				// Get folder of files from the user
				string folderName = logFileDestination;
				if ( FolderBrowser.showDialogue( ref folderName, false ) == false )
				{
					return;
				}

				// Get list of csv files in user selected folder(s)
				string[] fileList = Directory.GetFiles( folderName + "\\", "*.CSV" );

				LsmFileUpload upload = new LsmFileUpload();
				upload.startCode = txtStartCode.Text;
				upload.senderName = txtSenderName.Text;
				upload.senderDepartment = txtSenderDepartment.Text;
				upload.userName = txtUserName.Text;
				upload.userDept = comboUserDept.SelectedValue.ToString();
				upload.fileNames = fileList;

				// Now start a thead to upload each csv
				Thread theThread = new Thread( workerSendFilesToLsm );
				// The upload thread is a foreground thread, so the process waits for it before
				// exiting.
				theThread.Start( upload );
			} catch ( Exception theException )
			{
				ErrorLogger.log("btnLsmUploadFolder_Click", ErrorLogger.LogType.Exception, theException.Message);
				MessageBox.Show( theException.Message, StringTables.UiStrings.LsmError, MessageBoxButton.OK, MessageBoxImage.Error );
			}
		}

		/// <summary>
		/// Button press
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void btnLsmGetStatus_Click( object sender, RoutedEventArgs e )
		{
			cableTracksLink.setStartCode(txtStartCode.Text);
			cableTracksLink.setProcessId(lastProcessId.ToString());
            cableTracksLink.getProcessStatus();
		}

		/// <summary>
		/// Default values for controls
		/// </summary>
		private void populateReportTabIncRep()
		{
			// Date and time are stored as one
			try
			{
				datepickerIncRepDate.SelectedDate = Properties.Settings.Default.RptIncDateTime.Date;
				// The time is shown with ToShortTimeString; it parses back, AM/PM and all, with
				// DateTime.Parse when the report is created or the settings are saved.
				tbIncRepTime.Text = Properties.Settings.Default.RptIncDateTime.ToShortTimeString();
			} catch
			{
				datepickerIncRepDate.SelectedDate = DateTime.Now;
				tbIncRepTime.Text = DateTime.Now.ToShortTimeString();
			}

			for ( int i = 0; i < cbIncRepPeriod.Items.Count; i++ )
			{
				ComboBoxItem nextItem = (ComboBoxItem)cbIncRepPeriod.Items[i];

				if ( nextItem.Content.ToString() == Properties.Settings.Default.RptIncPeriod )
				{
					cbIncRepPeriod.SelectedItem = nextItem;
				}
			}

			tbIncRepFor.Text = Properties.Settings.Default.RptIncFor;
			tbIncRepLocation.Text = Properties.Settings.Default.RptIncLocation;
			tbIncRepType.Text = Properties.Settings.Default.RptIncType;

			tbIncRepPowerAvg.Text = Properties.Settings.Default.RptIncPowerAvg.ToString();
			tbIncRepRadioAvg.Text = Properties.Settings.Default.RptIncRadioAvg.ToString();
			tbIncRep8kHzAvg.Text = Properties.Settings.Default.RptInc8kHzAvg.ToString();
			tbIncRep33kHzAvg.Text = Properties.Settings.Default.RptInc33kHzAvg.ToString();
			tbIncRepAutoAvg.Text = Properties.Settings.Default.RptIncAutoAvg.ToString();
			tbIncRep512HzAvg.Text = Properties.Settings.Default.RptInc512HzAvg.ToString();
			tbIncRep640HzAvg.Text = Properties.Settings.Default.RptInc640HzAvg.ToString();

			tbIncRepPowerGood.Text = Properties.Settings.Default.RptIncPowerGood.ToString();
			tbIncRepRadioGood.Text = Properties.Settings.Default.RptIncRadioGood.ToString();
			tbIncRep8kHzGood.Text = Properties.Settings.Default.RptInc8kHzGood.ToString();
			tbIncRep33kHzGood.Text = Properties.Settings.Default.RptInc33kHzGood.ToString();
			tbIncRepAutoGood.Text = Properties.Settings.Default.RptIncAutoGood.ToString();
			tbIncRep512HzGood.Text = Properties.Settings.Default.RptInc512HzGood.ToString();
			tbIncRep640HzGood.Text = Properties.Settings.Default.RptInc640HzGood.ToString();
		}

		/// <summary>
		/// Default values
		/// </summary>
		private void populateReportTabLatRep()
		{
			// local date time was stored as a combined field
			try
			{
				datepickerLatRepDateFrom.SelectedDate = Properties.Settings.Default.RptLatDateFrom.Date;
			} catch
			{
				datepickerLatRepDateFrom.SelectedDate = DateTime.Now;
			}

			try
			{
				datepickerLatRepDateTo.SelectedDate = Properties.Settings.Default.RptLatDateTo.Date;
			} catch
			{
				datepickerLatRepDateTo.SelectedDate = DateTime.Now;
			}

			tbLatRepFor.Text = Properties.Settings.Default.RptLatFor;

			tbLatRepPowerAvg.Text = Properties.Settings.Default.RptLatPowerAvg.ToString();
			tbLatRepRadioAvg.Text = Properties.Settings.Default.RptLatRadioAvg.ToString();
			tbLatRep8kHzAvg.Text = Properties.Settings.Default.RptLat8kHzAvg.ToString();
			tbLatRep33kHzAvg.Text = Properties.Settings.Default.RptLat33kHzAvg.ToString();
			tbLatRepAutoAvg.Text = Properties.Settings.Default.RptLatAutoAvg.ToString();
			tbLatRep512HzAvg.Text = Properties.Settings.Default.RptLat512HzAvg.ToString();
			tbLatRep640HzAvg.Text = Properties.Settings.Default.RptLat640HzAvg.ToString();

			tbLatRepPowerGood.Text = Properties.Settings.Default.RptLatPowerGood.ToString();
			tbLatRepRadioGood.Text = Properties.Settings.Default.RptLatRadioGood.ToString();
			tbLatRep8kHzGood.Text = Properties.Settings.Default.RptLat8kHzGood.ToString();
			tbLatRep33kHzGood.Text = Properties.Settings.Default.RptLat33kHzGood.ToString();
			tbLatRepAutoGood.Text = Properties.Settings.Default.RptLatAutoGood.ToString();
			tbLatRep512HzGood.Text = Properties.Settings.Default.RptLat512HzGood.ToString();
			tbLatRep640HzGood.Text = Properties.Settings.Default.RptLat640HzGood.ToString();
		}

		/// <summary>
		/// Default values
		/// </summary>
		private void populateReportTabSumRep()
		{
			tbSumRepFor.Text = Properties.Settings.Default.RptSumFor;
		}

		/// <summary>
		/// Create and display incident report
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void btnCreateIncRep_Click( object sender, RoutedEventArgs e )
		{
            IncidentReport incidentReport = new IncidentReport();
            incidentReport.serialNumber = cbIncRepSerialNumber.Text;

			// Merge two GUI items into one datetime
			try
			{
				incidentReport.incidentTime = (DateTime)datepickerIncRepDate.SelectedDate + DateTime.Parse( tbIncRepTime.Text ).TimeOfDay;
			} catch
			{
				MessageBox.Show( StringTables.UiStrings.SelectDateTime, StringTables.UiStrings.Error, MessageBoxButton.OK, MessageBoxImage.Error );
				return;
			}

			// Combobox contains minutes based range
			if ( cbIncRepPeriod.SelectedItem != null )
			{
				// Items are the fixed minute values 15, 30, 60 and 120, so Parse succeeds. With no
				// selection, incidentMinutes keeps its default.
				incidentReport.incidentMinutes = Int32.Parse( ( (ComboBoxItem)cbIncRepPeriod.SelectedItem ).Content.ToString() );
			}

			incidentReport.reportFor = tbIncRepFor.Text;
			incidentReport.location = tbIncRepLocation.Text;
			incidentReport.incidentType = tbIncRepType.Text;

			// Convert all percentages to integer
			int tempInt;
			Int32.TryParse( tbIncRepPowerAvg.Text, out tempInt );
			incidentReport.criteriaPowerAvg = tempInt;

			Int32.TryParse( tbIncRepRadioAvg.Text, out tempInt );
			incidentReport.criteriaRadioAvg = tempInt;

			Int32.TryParse( tbIncRep8kHzAvg.Text, out tempInt );
			incidentReport.criteria8kHzAvg = tempInt;

			Int32.TryParse( tbIncRep33kHzAvg.Text, out tempInt );
			incidentReport.criteria33kHzAvg = tempInt;

			Int32.TryParse( tbIncRepAutoAvg.Text, out tempInt );
			incidentReport.criteriaAutoAvg = tempInt;

			Int32.TryParse( tbIncRep512HzAvg.Text, out tempInt );
			incidentReport.criteria512HzAvg = tempInt;

			Int32.TryParse( tbIncRep640HzAvg.Text, out tempInt );
			incidentReport.criteria640HzAvg = tempInt;

			Int32.TryParse( tbIncRepPowerGood.Text, out tempInt );
			incidentReport.criteriaPowerGood = tempInt;

			Int32.TryParse( tbIncRepRadioGood.Text, out tempInt );
			incidentReport.criteriaRadioGood = tempInt;

			Int32.TryParse( tbIncRep8kHzGood.Text, out tempInt );
			incidentReport.criteria8kHzGood = tempInt;

			Int32.TryParse( tbIncRep33kHzGood.Text, out tempInt );
			incidentReport.criteria33kHzGood = tempInt;

			Int32.TryParse( tbIncRepAutoGood.Text, out tempInt );
			incidentReport.criteriaAutoGood = tempInt;

			Int32.TryParse( tbIncRep512HzGood.Text, out tempInt );
			incidentReport.criteria512HzGood = tempInt;

			Int32.TryParse( tbIncRep640HzGood.Text, out tempInt );
			incidentReport.criteria640HzGood = tempInt;

			// Generate temp file
			string outputFile = System.IO.Path.GetTempFileName();

			// Create report
			IncidentReport.ResultCode reportResult = incidentReport.createReport( outputFile );

			if ( reportResult == IncidentReport.ResultCode.Ok )
			{
				// Shell execute
				try
				{
					// lcreporter.exe is looked up relative to the working directory. The path is
					// quoted in case it contains spaces, and the language is passed last.
					Process.Start( "lcreporter.exe", "iseries_incident_report \"" + outputFile + "\" " + Properties.Settings.Default.Language );
				} 
				catch ( Exception theException )
				{
					ErrorLogger.log("btnCreateIncRep_Click", ErrorLogger.LogType.Exception, theException.Message);
					MessageBox.Show( theException.Message, StringTables.UiStrings.Exception, MessageBoxButton.OK, MessageBoxImage.Error );
					DataInterface.deleteTempFile( outputFile );
				}
			}

			if ( reportResult == IncidentReport.ResultCode.NoSchema )
			{
				// Any other result code leaves the temp file in place without a message.
				MessageBox.Show( StringTables.UiStrings.NoSchema, StringTables.UiStrings.Error, MessageBoxButton.OK, MessageBoxImage.Error );
				DataInterface.deleteTempFile( outputFile );
			}

			if ( reportResult == IncidentReport.ResultCode.NoLogs )
			{
				MessageBox.Show( StringTables.UiStrings.NoLogsQuery, StringTables.UiStrings.Error, MessageBoxButton.OK, MessageBoxImage.Error );
				DataInterface.deleteTempFile( outputFile );
			}
		}

		/// <summary>
		/// Create and display locator report
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void btnCreateLatRep_Click( object sender, RoutedEventArgs e )
		{
            LatReport latReport = new LatReport();
            latReport.serialNumber = cbLatRepSerialNumber.Text;

            try
			{
				latReport.timeFrom = (DateTime)datepickerLatRepDateFrom.SelectedDate;
			} catch
			{
				MessageBox.Show( StringTables.UiStrings.SelectPeriod, StringTables.UiStrings.Error, MessageBoxButton.OK, MessageBoxImage.Error );
				return;
			}

			try
			{
				latReport.timeTo = (DateTime)datepickerLatRepDateTo.SelectedDate;
			} catch
			{
				MessageBox.Show( StringTables.UiStrings.SelectPeriod, StringTables.UiStrings.Error, MessageBoxButton.OK, MessageBoxImage.Error );
				return;
			}

			latReport.reportFor = tbLatRepFor.Text;

			// Convert all percentages to integer
			int tempInt;
			Int32.TryParse( tbLatRepPowerAvg.Text, out tempInt );
			latReport.criteriaPowerAvg = tempInt;

			Int32.TryParse( tbLatRepRadioAvg.Text, out tempInt );
			latReport.criteriaRadioAvg = tempInt;

			Int32.TryParse( tbLatRep8kHzAvg.Text, out tempInt );
			latReport.criteria8kHzAvg = tempInt;

			Int32.TryParse( tbLatRep33kHzAvg.Text, out tempInt );
			latReport.criteria33kHzAvg = tempInt;

			Int32.TryParse( tbLatRepAutoAvg.Text, out tempInt );
			latReport.criteriaAutoAvg = tempInt;

			Int32.TryParse( tbLatRep512HzAvg.Text, out tempInt );
			latReport.criteria512HzAvg = tempInt;

			Int32.TryParse( tbLatRep640HzAvg.Text, out tempInt );
			latReport.criteria640HzAvg = tempInt;

			Int32.TryParse( tbLatRepPowerGood.Text, out tempInt );
			latReport.criteriaPowerGood = tempInt;

			Int32.TryParse( tbLatRepRadioGood.Text, out tempInt );
			latReport.criteriaRadioGood = tempInt;

			Int32.TryParse( tbLatRep8kHzGood.Text, out tempInt );
			latReport.criteria8kHzGood = tempInt;

			Int32.TryParse( tbLatRep33kHzGood.Text, out tempInt );
			latReport.criteria33kHzGood = tempInt;

			Int32.TryParse( tbLatRepAutoGood.Text, out tempInt );
			latReport.criteriaAutoGood = tempInt;

			Int32.TryParse( tbLatRep512HzGood.Text, out tempInt );
			latReport.criteria512HzGood = tempInt;

			Int32.TryParse( tbLatRep640HzGood.Text, out tempInt );
			latReport.criteria640HzGood = tempInt;

			// Generate temp file
			string outputFile = System.IO.Path.GetTempFileName();

			// Create report
			LatReport.ResultCode reportResult = latReport.createReport( outputFile );

			if ( reportResult == LatReport.ResultCode.Ok )
			{
				// Shell execute
				try
				{
					Process.Start( "lcreporter.exe", "iseries_locator_analysis_report \"" + outputFile + "\" " + Properties.Settings.Default.Language );
				} catch ( Exception theException )
				{
					ErrorLogger.log("btnCreateLatRep_Click", ErrorLogger.LogType.Exception, theException.Message);
					MessageBox.Show( theException.Message, StringTables.UiStrings.Exception, MessageBoxButton.OK, MessageBoxImage.Error );
					DataInterface.deleteTempFile( outputFile );
				}
			}

			if ( reportResult == LatReport.ResultCode.NoSchema )
			{
				MessageBox.Show( StringTables.UiStrings.NoSchema, StringTables.UiStrings.Error, MessageBoxButton.OK, MessageBoxImage.Error );
				DataInterface.deleteTempFile( outputFile );
			}

			if ( reportResult == LatReport.ResultCode.NoLogs )
			{
				MessageBox.Show( StringTables.UiStrings.NoLogsQuery, StringTables.UiStrings.Error, MessageBoxButton.OK, MessageBoxImage.Error );
				DataInterface.deleteTempFile( outputFile );
			}
		}

		/// <summary>
		/// Create summary report
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void btnCreateSumRep_Click( object sender, RoutedEventArgs e )
		{
            SummaryReport sumReport = new SummaryReport();
            sumReport.serialNumber = cbSumRepSerialNumber.Text;
			sumReport.reportFor = tbSumRepFor.Text;

			// Generate temp file
			string outputFile = System.IO.Path.GetTempFileName();

			// Create report
			SummaryReport.ResultCode reportResult = sumReport.createReport( outputFile );

			if ( reportResult == SummaryReport.ResultCode.Ok )
			{
				// Shell execute
				try
				{
					Process.Start( "lcreporter.exe", "iseries_summary_report \"" + outputFile + "\" " + Properties.Settings.Default.Language );
				} catch ( Exception theException )
				{
					ErrorLogger.log("btnCreateSumRep_Click", ErrorLogger.LogType.Exception, theException.Message);
					MessageBox.Show( theException.Message, StringTables.UiStrings.Exception, MessageBoxButton.OK, MessageBoxImage.Error );
					DataInterface.deleteTempFile( outputFile );
				}
			}

			if ( reportResult == SummaryReport.ResultCode.NoSchema )
			{
				MessageBox.Show( StringTables.UiStrings.NoSchema, StringTables.UiStrings.Error, MessageBoxButton.OK, MessageBoxImage.Error );
				DataInterface.deleteTempFile( outputFile );
			}

			if ( reportResult == SummaryReport.ResultCode.NoLogs )
			{
				MessageBox.Show( StringTables.UiStrings.NoLogsQuery, StringTables.UiStrings.Error, MessageBoxButton.OK, MessageBoxImage.Error );
				DataInterface.deleteTempFile( outputFile );
			}
		}

		/// <summary>
		/// Enable use of cable tracks server
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void chkLsmEnableUse_Click( object sender, RoutedEventArgs e )
		{
			if ( chkLsmEnableUse.IsChecked != null )
			{
				Properties.Settings.Default.LsmEnableUse = (bool)chkLsmEnableUse.IsChecked;
			} else
			{
				Properties.Settings.Default.LsmEnableUse = false;
			}

			// update tabs etc.
			spLsm.IsEnabled = Properties.Settings.Default.LsmEnableUse ;
			menuitemTransferToLSM.IsEnabled = Properties.Settings.Default.LsmEnableUse;

			if ( Properties.Settings.Default.LsmEnableUse == true )
			{
				SetUpWebComms();
			}
		}

        /// <summary>
        /// User change between languages
        /// </summary>
        private void DisplaySupportedLanguages()
        {
            System.Globalization.CultureInfo[] cultures =
                System.Globalization.CultureInfo.GetCultures(System.Globalization.CultureTypes.AllCultures);

            // Check the properties for each culture.  
            foreach (System.Globalization.CultureInfo culture in cultures)
            {
                try
                {
                    // GetResourceSet(culture, true, false) returns null unless a satellite
                    // resource exists for that exact culture, so only translated cultures are
                    // listed.
                    ResourceSet resourceSet = selrovel.StringTables.UiStrings.ResourceManager.GetResourceSet(culture, true, false);
                    if (resourceSet != null)
                    {
                        // The invariant culture has an empty name and is left out.
                        if (culture.ToString() != "")
                        {
                            cbLanguage.Items.Add(culture.NativeName + "\t[" + culture.ToString() + "]");
                        }
                    }
                }
                catch (CultureNotFoundException)
                {
                }

                try
                {
                    // The match runs again after each culture is added, so the saved language is
                    // selected as soon as its entry appears.
                    for (int i = 0; i < cbLanguage.Items.Count; i++)
                    {
                        string item = (string)cbLanguage.Items[i];
                        string[] stringSeparator = cbLanguage.Items[i].ToString().Split('\t');
                        string localLanguage = stringSeparator[1].Trim('[', ']');

                        if (localLanguage == Properties.Settings.Default.Language)
                        {
                            cbLanguage.SelectedItem = item;
                        }
                    }
                }
                catch (Exception e)
                {
					ErrorLogger.log("DisplaySupportedLanguages", ErrorLogger.LogType.Exception, e.Message);
				}
            }
        }

        /// <summary>
        /// Callback for changed language
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void cbLanguage_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Setting SelectedItem during DisplaySupportedLanguages also fires this handler, so
            // the saved language is applied at start-up too.
            string[] stringSeparator = cbLanguage.SelectedItem.ToString().Split('\t');
            string newLanguage = stringSeparator[1].Trim('[', ']');

            Properties.Settings.Default.Language = newLanguage;

            // The thread culture must change before drawStrings, because the resource properties
            // read CurrentUICulture.
            setLanguage(newLanguage);
            drawStrings();
        }

        /// <summary>
        /// Sets the thread language (important so that resource manager accesses correct resource file)
        /// </summary>
        /// <param name="newLanguage"></param>
        private void setLanguage(string newLanguage)
        {
            try
            {
                CultureInfo newCulture = new CultureInfo(newLanguage);
                Thread.CurrentThread.CurrentCulture = newCulture;
                Thread.CurrentThread.CurrentUICulture = newCulture;
            }
            catch (Exception e)
            {
				ErrorLogger.log("setLanguage", ErrorLogger.LogType.Exception, e.Message);
			}
        }

        /// <summary>
        /// Update GUI strings after language change
        /// </summary>
        private void drawStrings()
        {
            lblVisibleLocatorTree.Text = selrovel.StringTables.UiStrings.VisibleLocators;
            lblFleetLocatorTree.Text = selrovel.StringTables.UiStrings.FleetLocators;

            lblLocatorConnectionTitle.Content = selrovel.StringTables.UiStrings.ConnectedLocator;
            lblLocatorRetrieveTitle.Content = selrovel.StringTables.UiStrings.RetrieveLogs;
            lblLocImportToDb.Content = selrovel.StringTables.UiStrings.ImportCsvToDb;
            lblInfoModel.Content = selrovel.StringTables.UiStrings.Model;
            lblInfoSerialNumber.Content = selrovel.StringTables.UiStrings.SerialNumber;
            lblInfoSoftwareVersion.Content = selrovel.StringTables.UiStrings.SoftwareVersion;
            lblInfoCalDue.Content = selrovel.StringTables.UiStrings.CalDue;
            lblInfoBatteryLevel.Content = selrovel.StringTables.UiStrings.BatteryLevel;
            lblInfoDepth.Content = selrovel.StringTables.UiStrings.Depth;
            lblInfoEstOk.Content = selrovel.StringTables.UiStrings.EstOk;
            lblInfoMode.Content = selrovel.StringTables.UiStrings.Mode;
            lblInfoSsi.Content = selrovel.StringTables.UiStrings.Ssi;
            lblInfoUom.Content = selrovel.StringTables.UiStrings.Uom;
            lblConfDateTime.Content = selrovel.StringTables.UiStrings.DateTime;
            lblConfContact.Content = selrovel.StringTables.UiStrings.Contact;
            lblConfPhoneNumber.Content = selrovel.StringTables.UiStrings.Phone;
            lblConfUser.Content = selrovel.StringTables.UiStrings.User;
            // This resets the title to "not connected" even when a locator is connected.
            lblLocatorTitle.Content = selrovel.StringTables.UiStrings.NotConn;
            lblLocatorInfo.Content = selrovel.StringTables.UiStrings.LocatorInfo;
            lblSettings.Content = selrovel.StringTables.UiStrings.Settings;
            lblRetrieveStatus.Content = selrovel.StringTables.UiStrings.Status;
            lblTransferredBy.Content = selrovel.StringTables.UiStrings.TransferredBy;
            lblLocatorFileNumbers.Content = selrovel.StringTables.UiStrings.FilesOnLocator;
            lblDownloadTo.Content = selrovel.StringTables.UiStrings.To;
            lblDateDownloadTo.Content = selrovel.StringTables.UiStrings.To;
            lblFileProgress.Content = selrovel.StringTables.UiStrings.FileProgress;
            lblOverallProgress.Content = selrovel.StringTables.UiStrings.OverallProgress;
            lblLocViewData.Content = selrovel.StringTables.UiStrings.ViewDataConn;

            lblIncRep.Content = selrovel.StringTables.UiStrings.IncidentReport;
            lblIncRepSerial.Content = selrovel.StringTables.UiStrings.SerialNumber;
            lblIncRepDateTime.Content = selrovel.StringTables.UiStrings.IncidentDateTime;
            lblIncRepPeriod.Content = selrovel.StringTables.UiStrings.IncidentRange;
            lblIncRepFor.Content = selrovel.StringTables.UiStrings.ReportFor;
            lblIncRepLocation.Content = selrovel.StringTables.UiStrings.IncidentLocation;
            lblIncRepType.Content = selrovel.StringTables.UiStrings.IncidentType;
            lblIncRepPerformance.Content = selrovel.StringTables.UiStrings.PerformanceCriteria;
            lblIncRepGoodPc.Content = selrovel.StringTables.UiStrings.GoodPc;
            lblIncRepAvgPc.Content = selrovel.StringTables.UiStrings.AveragePc;
            lblLatRep.Content = selrovel.StringTables.UiStrings.Lat;
            lblLatRepSerial.Content = selrovel.StringTables.UiStrings.SerialNumber;
            lblLatRepDates.Content = selrovel.StringTables.UiStrings.DateFromTo;
            lblLatRepFor.Content = selrovel.StringTables.UiStrings.ReportFor;
            lblLatRepPerformance.Content = selrovel.StringTables.UiStrings.PerformanceCriteria;
            lblLatRepGoodPc.Content = selrovel.StringTables.UiStrings.GoodPc;
            lblLatRepAvgPc.Content = selrovel.StringTables.UiStrings.AveragePc;
            lblSumRep.Content = selrovel.StringTables.UiStrings.SummaryReport;
            lblSumRepSerial.Content = selrovel.StringTables.UiStrings.SerialNumber;
            lblSumRepFor.Content = selrovel.StringTables.UiStrings.ReportFor;

            lblLsmTitle.Content = selrovel.StringTables.UiStrings.LsmFull;
            lblUseLsm.Content = selrovel.StringTables.UiStrings.UseLSM;
            lblLsmIdentification.Content = selrovel.StringTables.UiStrings.Identification;
            lblStartCode.Content = selrovel.StringTables.UiStrings.StartCode;
            lblSenderName.Content = selrovel.StringTables.UiStrings.SenderName;
            lblSenderDepartment.Content = selrovel.StringTables.UiStrings.SenderDepartment;
            lblFrequency.Content = selrovel.StringTables.UiStrings.Frequency;
            lblLsmUpload.Content = selrovel.StringTables.UiStrings.Upload;
            lblUserName.Content = selrovel.StringTables.UiStrings.UserName;
            lblUserDept.Content = selrovel.StringTables.UiStrings.Department;
            lblLsmFleetStatus.Content = selrovel.StringTables.UiStrings.FleetStatus;
            lblSerialNumber.Content = selrovel.StringTables.UiStrings.SerialNumber;

            lblConfigLang.Content = selrovel.StringTables.UiStrings.Language;
            lblSelectLanguage.Content = selrovel.StringTables.UiStrings.Select;
            lblImportToDb.Content = selrovel.StringTables.UiStrings.ImportCsvToDb;
            lblData.Content = selrovel.StringTables.UiStrings.Data;
            lblDbFile.Content = selrovel.StringTables.UiStrings.DbFile;
            lblCsvPath.Content = selrovel.StringTables.UiStrings.CsvPath;
            lblStatusText.Text = selrovel.StringTables.UiStrings.Ready;

            lblConfigSettings.Content = selrovel.StringTables.UiStrings.Settings;
            lblUnpairBluetooth.Content = selrovel.StringTables.UiStrings.UnpairBluetooth;

            btnHome.ToolTip = selrovel.StringTables.UiStrings.HomeScreen;
            btnRefresh.ToolTip = selrovel.StringTables.UiStrings.RefreshLocators;
            btnConnect.ToolTip = selrovel.StringTables.UiStrings.ConnectLocator;
            btnDisconnect.ToolTip = selrovel.StringTables.UiStrings.DisconnectLocator;
            menuHelp.ToolTip = selrovel.StringTables.UiStrings.Help;
            btnExit.ToolTip = selrovel.StringTables.UiStrings.QuitApp;
            btnLocImportFileToDb.ToolTip = selrovel.StringTables.UiStrings.ImportFile;
            btnLocImportFolderToDb.ToolTip = selrovel.StringTables.UiStrings.ImportFolder;
            btnLocViewData.ToolTip = selrovel.StringTables.UiStrings.View;
            btnConfDateTime.ToolTip = selrovel.StringTables.UiStrings.Edit;
            btnConfContact.ToolTip = selrovel.StringTables.UiStrings.Edit;
            btnConfPhoneNumber.ToolTip = selrovel.StringTables.UiStrings.Edit;
            btnConfUser.ToolTip = selrovel.StringTables.UiStrings.Edit;
            btnEnterDownloadMode.ToolTip = selrovel.StringTables.UiStrings.EnterDownload;
            btnAbortDownload.ToolTip = selrovel.StringTables.UiStrings.Abort;

            rbFileRange.Content = selrovel.StringTables.UiStrings.FileRange;
            rbSelectedDate.Content = selrovel.StringTables.UiStrings.Date;
            btnDateSearch.ToolTip = selrovel.StringTables.UiStrings.Search;
            rbAllFiles.Content = selrovel.StringTables.UiStrings.AllFiles;
            btnDownload.ToolTip = selrovel.StringTables.UiStrings.Download;
            btnCreateIncRep.ToolTip = selrovel.StringTables.UiStrings.Create;
            btnCreateLatRep.ToolTip = selrovel.StringTables.UiStrings.Create;
            btnCreateSumRep.ToolTip = selrovel.StringTables.UiStrings.Create;

            btnChangeLsmSender.Content = selrovel.StringTables.UiStrings.Change;

            btnLsmUploadFile.Content = selrovel.StringTables.UiStrings.UploadFile;
            btnLsmUploadFolder.Content = selrovel.StringTables.UiStrings.UploadFolder;
            btnLsmGetLastStatus.Content = selrovel.StringTables.UiStrings.LastStatus;
            btnLocatorInfo.Content = selrovel.StringTables.UiStrings.GetStatusLocator;
            btnLocatorInfoAll.Content = selrovel.StringTables.UiStrings.GetStatusFleet;

            btnImportFileToDb.ToolTip = selrovel.StringTables.UiStrings.ImportFile;
            btnImportFolderToDb.ToolTip = selrovel.StringTables.UiStrings.ImportFolder;

            spLocatorTabHeader.ToolTip = selrovel.StringTables.UiStrings.Locator;
            spViewTabHeader.ToolTip = selrovel.StringTables.UiStrings.View;
            spReportsTabHeader.ToolTip = selrovel.StringTables.UiStrings.Reports;
            spLsmTabHeader.ToolTip = selrovel.StringTables.UiStrings.LsmShort;
            spConfigTabHeader.ToolTip = selrovel.StringTables.UiStrings.Settings;

            menuMaps.ToolTip = selrovel.StringTables.UiStrings.Maps;
            exportGoogleHtml.Header = selrovel.StringTables.UiStrings.ExportGoogleHtml;
            exportGoogleHtmlFlags.Header = selrovel.StringTables.UiStrings.Flags;
            exportGoogleHtmlCircles.Header = selrovel.StringTables.UiStrings.Circles;
            exportGoogleHtmlLine.Header = selrovel.StringTables.UiStrings.Line;
            exportGpx.Header = selrovel.StringTables.UiStrings.Gpx;
            exportKml.Header = selrovel.StringTables.UiStrings.Kml;

            menuExportCsv.ToolTip = selrovel.StringTables.UiStrings.ExportCsv;
            menuitemCustomCsv.Header = selrovel.StringTables.UiStrings.Export;
            modifyCustomCsv.Header = selrovel.StringTables.UiStrings.EditFormats;

            menuLsmExport.ToolTip = selrovel.StringTables.UiStrings.ExportLsm;
            menuViewToReport.ToolTip = selrovel.StringTables.UiStrings.ReportForView;

            datagridFileList.ToolTip = selrovel.StringTables.UiStrings.FileDataGrid;
            datagridFileContent.ToolTip = selrovel.StringTables.UiStrings.ContentDataGrid;

        }

		/// <summary>
		/// Show the connected locator in bold italics within the visible locator list
		/// </summary>
		/// <param name="serialNumber"></param>
		private void highlightConnectedLocator( string serialNumber = "" )
		{
			foreach ( TreeViewItem treeItem in branchVisibleLocators.Items )
			{
				try
				{
					StackPanel treeStackPanel = (StackPanel)treeItem.Header;
					TextBlock itemTextBlock = (TextBlock)treeStackPanel.Children[1];

					if ( serialNumber == "" )
					{
						itemTextBlock.FontStyle = FontStyles.Normal;
						itemTextBlock.FontWeight = FontWeights.Normal;
					} else if ( itemTextBlock.Text.Contains( serialNumber ) )
					{
						itemTextBlock.FontStyle = FontStyles.Italic;
						itemTextBlock.FontWeight = FontWeights.Bold;
					} else
					{
						itemTextBlock.FontStyle = FontStyles.Normal;
						itemTextBlock.FontWeight = FontWeights.Normal;
					}
				} catch ( Exception theException )
				{
					ErrorLogger.log("highlightConnectedLocator", ErrorLogger.LogType.Exception, theException.Message);
				}
			}
		}

		/// <summary>
		/// Connect to the double clicked visible locator
		/// </summary>
		private void visibleLocator_MouseDoubleClick( object sender, MouseButtonEventArgs e )
		{
			connectLocator();
		}

		/// <summary>
		/// add/stop animation on visible or fleet locators
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void setFlashingAnimation( Image img, bool run )
		{
			// Pass back to dispatcher thread
			if ( !img.Dispatcher.CheckAccess() )
			{
				// Invoke blocks the calling thread until the UI thread has applied the animation.
				img.Dispatcher.Invoke(
					System.Windows.Threading.DispatcherPriority.Normal,
					new Action(
						delegate ()
						{
							setFlashingAnimation_Direct( img, run );
						}
				));
				return;
			} else
			{
				setFlashingAnimation_Direct( img, run );
			}
		}

		/// <summary>
		/// add/stop animation on visible or fleet locators
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void setFlashingAnimation_Direct( Image img, bool run )
		{
			if ( run == true )
			{
				DoubleAnimation animation = new DoubleAnimation();

				// Using a DoubleAnimation to vary the 
				// Opacity property.
				animation.From = 1.0;
				animation.To = 0.2;
				animation.Duration = new Duration( TimeSpan.FromSeconds( 1 ) );
				animation.AutoReverse = true;
				animation.RepeatBehavior = RepeatBehavior.Forever;
				// Opacity is the same dependency property on Image as on Label, so
				// Label.OpacityProperty works here.
				img.BeginAnimation( Label.OpacityProperty, animation );
			} else
			{
				// Passing null removes the animation, and the image goes back to its base opacity.
				img.BeginAnimation( Label.OpacityProperty, null );
			}
		}

		/// <summary>
		/// Enable auto disonnection off locator as its disconnected
		/// </summary> 
		/// <param name="sender"></param>
		/// <param name="e"></param> 
		private void chkUnpairBluetooth_Click( object sender, RoutedEventArgs e )
		{
			if ( chkUnpairBluetooth.IsChecked != null )
			{
				Properties.Settings.Default.UnpairBluetoothLocators = (bool)chkUnpairBluetooth.IsChecked;
			} else
			{
				Properties.Settings.Default.UnpairBluetoothLocators = false;
			}
		}

		/// <summary>
		/// Select an item using the text from a combobox
		/// </summary>
		/// <param name="cb"></param>
		/// <param name="item"></param>
		private void selectInComboBox( ComboBox cb, string item )
		{
			// Select an item using the text of the item
			for ( int i = 0; i < cb.Items.Count; i++ )
			{
				ComboBoxItem nextItem = (ComboBoxItem)cb.Items[i];

				if ( nextItem.Content.ToString() == item )
				{
					cb.SelectedItem = nextItem;
				}
			}
		}

		/// <summary>
		/// Callback for view to report menu item 
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void menuViewToReport_Click( object sender, RoutedEventArgs e )
		{
			DateTime selectedDateTime = DateTime.Now;

			if ( datagridFileList.SelectedItem == null )
			{
				MessageBox.Show( StringTables.UiStrings.NoLogFileSelected, StringTables.UiStrings.Information, MessageBoxButton.OK, MessageBoxImage.Information );
				return;
			}

			try
			{
				// Get selected row values
				var serialNumber = ((DataRowView)datagridFileList.SelectedItem)["SerialNumber"].ToString();
				// A date that does not parse leaves selectedDateTime at DateTime.MinValue, not the
				// default of now.
				DateTime.TryParse(((DataRowView)datagridFileList.SelectedItem)["ActivityDate"].ToString(), out selectedDateTime);
				
				// If content is selected then overwrite with firs log in that file
				if ( datagridFileContent.SelectedItem != null )
				{
					// LogDate of the selected content row is more exact than the activity date, so
					// it wins when a row is chosen.
					DateTime.TryParse(((DataRowView)datagridFileContent.SelectedItem)["LogDate"].ToString(), out selectedDateTime);
				}

				// Switch to reports tab
				SelectTab( "tabReports" );

				// Select correct serial number for each report
				selectInComboBox( cbIncRepSerialNumber, serialNumber );
				try
				{
					datepickerIncRepDate.SelectedDate = selectedDateTime.Date;
					tbIncRepTime.Text = selectedDateTime.ToShortTimeString();
				} catch {  }
				
				selectInComboBox( cbLatRepSerialNumber, serialNumber );
				try
				{
					datepickerLatRepDateFrom.SelectedDate = selectedDateTime.Date;
					datepickerLatRepDateTo.SelectedDate = selectedDateTime.Date;
				} catch {  }
				
				selectInComboBox( cbSumRepSerialNumber, serialNumber );
			}
			catch
			{
			}
		}

		/// <summary>
		/// Get a log file from the connected logicat at the current time.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void btnLocViewData_Click( object sender, RoutedEventArgs e )
		{
			// is a locator connected
			if ( currentLocatorName != "" )
			{
				try
				{
					// This assumes the Bluetooth name has a 7-character prefix before the serial.
					// A shorter name throws and nothing happens.
					var locatorSerialNumber = currentLocatorName.Substring( 7 );

					// Switch to header tab
					SelectTab( "tabViewData" );

					// Get correct data from db and populate
					PopulateFileListGrid( locatorSerialNumber );
				} catch { }
			}
		}

		/// <summary>
		/// Another thread polling a folder for files to import files
		/// </summary>
		/// <param name="folderName"></param>
		/// <returns></returns>
		public void workerDbImporter( Object folderName )
		{
			QueueFile queueFile = new QueueFile();

			while ( true )
			{
				// The queue is checked every 5 seconds, so an imported download shows up in the
				// tree after up to about 6 seconds.
				System.Threading.Thread.Sleep( 5000 );

				// Get all queued file name entries
				string[] fileList = Directory.GetFiles(folderName + "\\", "*.txt");

				int fileCount = fileList.Length;

				if ( fileCount != 0 )
				{
					// Cycle through all text files, open, import, move, repeat
					foreach ( String nextFile in fileList )
					{
						// Read file say
						if ( queueFile.read( nextFile ) )
						{
							// The import result is ignored, and the queue file is deleted below
							// whether the import worked or not.
							DataInterface.importCsvFileToDatabase( queueFile.fileNameToQueue );

							// Send to LSM
							if ( Properties.Settings.Default.LsmEnableUse == true )
							{
								// LsmEnableUse is read from settings on this thread, so turning
								// LSM on or off takes effect from the next queue file.
								TransferFileToLsm( queueFile.fileNameToQueue );
							}
						}

						// Delete the text file
						try
						{
							// Deleting each file after it is processed stops it being imported
							// twice on the next poll.
							File.Delete( nextFile );
						}
						catch { }
					}

					refreshFleetTree = true;
				}
			}
		}

		/// <summary>
		/// Update tree view if needed
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void timerWorkerTick( Object sender, Object e )
		{
			// refresh if some new devices have been added to the database
			if ( refreshFleetTree == true )
			{
				// The flag is cleared before the rebuild, so a flag set by the worker during the
				// rebuild brings another one on the next tick.
				refreshFleetTree = false;
				PopulateFleetLocatorList();
			}
		}

	}
}
