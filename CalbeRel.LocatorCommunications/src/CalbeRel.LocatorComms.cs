using System;
using System.Collections.Generic;

namespace CalbeRel.LocatorCommunications
{
    /// <summary>
    /// The BluetoothLocatorIdentity class
    /// Holds the name and address for Bluetooth iLocator Locators.
    /// </summary>
    public class BluetoothLocatorIdentity
    {
        public string name { get; set; }
        public string address { get; set; }
    }

    /// <summary>
    /// The BluetoothLocatorManager Utility class
    /// Used to find and connect to iLocator devices using Bluetooth
    /// </summary>
    public class BluetoothLocatorManager : ICommsChannel
    {
        private System.EventHandler NotifyDiscoveryCompleteEventHandler;
        public event System.EventHandler NotifyDiscoveryComplete
        {
            add
            {
                System.EventHandler current = this.NotifyDiscoveryCompleteEventHandler;
                System.EventHandler expected;
                do
                {
                    expected = current;
                    System.EventHandler combined = (System.EventHandler)System.Delegate.Combine(expected, value);
                    // Delegates are immutable, so Combine builds a new list. The swap is retried
                    // until no other thread has replaced the handler between the read and the
                    // exchange, so concurrent subscriptions are not lost.
                    current = System.Threading.Interlocked.CompareExchange<System.EventHandler>(ref this.NotifyDiscoveryCompleteEventHandler, combined, expected);
                }
                while (current != expected);
            }
            remove
            {
                System.EventHandler current = this.NotifyDiscoveryCompleteEventHandler;
                System.EventHandler expected;
                do
                {
                    expected = current;
                    System.EventHandler remaining = (System.EventHandler)System.Delegate.Remove(expected, value);
                    // This is the same retry loop as in add, so a concurrent add or remove is
                    // never overwritten.
                    current = System.Threading.Interlocked.CompareExchange<System.EventHandler>(ref this.NotifyDiscoveryCompleteEventHandler, remaining, expected);
                }
                while (current != expected);
            }
        }

        public delegate void NotifyDataReceivedEventHandler(byte[] data);
        private NotifyDataReceivedEventHandler NotifyDataReceivedHandler;
        public event NotifyDataReceivedEventHandler NotifyDataReceived
        {
            add
            {
                NotifyDataReceivedEventHandler current = this.NotifyDataReceivedHandler;
                NotifyDataReceivedEventHandler expected;
                do
                {
                    expected = current;
                    NotifyDataReceivedEventHandler combined = (NotifyDataReceivedEventHandler)System.Delegate.Combine(expected, value);
                    // This uses the same lock-free retry as NotifyDiscoveryComplete, so concurrent
                    // subscriptions are kept.
                    current = System.Threading.Interlocked.CompareExchange<NotifyDataReceivedEventHandler>(ref this.NotifyDataReceivedHandler, combined, expected);
                }
                while (current != expected);
            }
            remove
            {
                NotifyDataReceivedEventHandler current = this.NotifyDataReceivedHandler;
                NotifyDataReceivedEventHandler expected;
                do
                {
                    expected = current;
                    NotifyDataReceivedEventHandler remaining = (NotifyDataReceivedEventHandler)System.Delegate.Remove(expected, value);
                    current = System.Threading.Interlocked.CompareExchange<NotifyDataReceivedEventHandler>(ref this.NotifyDataReceivedHandler, remaining, expected);
                }
                while (current != expected);
            }
        }

        public delegate void NotifyDisconnectEventHandler();
        private NotifyDisconnectEventHandler NotifyDisconnectHandler;
        public event NotifyDisconnectEventHandler NotifyDisconnect
        {
            add
            {
                NotifyDisconnectEventHandler current = this.NotifyDisconnectHandler;
                NotifyDisconnectEventHandler expected;
                do
                {
                    expected = current;
                    NotifyDisconnectEventHandler combined = (NotifyDisconnectEventHandler)System.Delegate.Combine(expected, value);
                    // This uses the same lock-free retry as NotifyDiscoveryComplete, so concurrent
                    // subscriptions are kept.
                    current = System.Threading.Interlocked.CompareExchange<NotifyDisconnectEventHandler>(ref this.NotifyDisconnectHandler, combined, expected);
                }
                while (current != expected);
            }
            remove
            {
                NotifyDisconnectEventHandler current = this.NotifyDisconnectHandler;
                NotifyDisconnectEventHandler expected;
                do
                {
                    expected = current;
                    NotifyDisconnectEventHandler remaining = (NotifyDisconnectEventHandler)System.Delegate.Remove(expected, value);
                    current = System.Threading.Interlocked.CompareExchange<NotifyDisconnectEventHandler>(ref this.NotifyDisconnectHandler, remaining, expected);
                }
                while (current != expected);
            }
        }
        /// <summary>
        /// This sizes both receiveBuffer and the client read buffer.
        /// </summary>
        protected const int RECEIVE_BUFFER_SIZE = 200000;

        private wcl.wclAPI wclAPI;
        private wcl.wclBluetoothDiscovery wclBluetoothDiscovery;
        private wcl.wclClient wclClient;
        private wcl.wclAuthenticator wclAuthenticator;

        /// <summary>
        /// The public locatorList field
        /// This holds at list of locator names and addresses. As each is detected, it is added to this list.
        /// </summary>
        public System.Collections.Generic.List<BluetoothLocatorIdentity> locatorList = new System.Collections.Generic.List<BluetoothLocatorIdentity>(); 

        /// <summary>
        /// This is filled from index 0 up to receiveInputPointer and is emptied logically, not
        /// cleared, by readFromChannel.
        /// </summary>
        protected byte[] receiveBuffer = new byte[RECEIVE_BUFFER_SIZE];
        protected System.Threading.Mutex receiveBufferMutex = new System.Threading.Mutex();

        /// <summary>
        /// The public constructor that initializes the event handlers
        /// </summary>
        public BluetoothLocatorManager()
        {
            wclAPI = new wcl.wclAPI();

            this.wclBluetoothDiscovery = new wcl.wclBluetoothDiscovery();
            this.wclClient = new wcl.wclClient();
            this.wclAuthenticator = new wcl.wclAuthenticator();

            // Add event handlers to the wdl
            wclBluetoothDiscovery.OnDiscoveryStarted += new wcl.wclBluetoothDiscoveryStartedEventHandler(this.wclBluetoothDiscovery_OnDiscoveryStarted);
            // Discovery results arrive only through this handler, which rebuilds locatorList.
            wclBluetoothDiscovery.OnDiscoveryComplete += new wcl.wclBluetoothDiscoveryCompleteEventHandler(this.wclBluetoothDiscovery_OnDiscoveryComplete);

            wclClient.OnDisconnect += new EventHandler(this.wclClient_OnDisconnect);
            // Incoming data is buffered and forwarded by wclClient_OnData.
            wclClient.OnData += new wcl.wclDataEventHandler(this.wclClient_OnData);
            wclClient.OnConnect += new wcl.wclConnectEventHandler(this.wclClient_OnConnect);

            // The library is loaded here after all handlers are attached, so the object can be
            // used without calling LoadBluetooth.
            wclAPI.Load();
        }

        /// <summary>
        /// The Destructor - Guarantees the driver is removed when an object is destroyed.
        /// </summary>
        ~BluetoothLocatorManager()
        {
            UnloadBluetooth();
            try
            {
                UnloadBluetooth();
            }
            catch { }
        }

        /// <summary>
        /// The LoadBluetooth method. This method should be called right after the object is constructed.
        /// </summary>
        public void LoadBluetooth()
        {
            try
            {
                wclAPI.Load();
            }
            catch { }
        }

        /// <summary>
        /// The UnloadBluetooth method. This method should be called when the Bluetooth functionality is no longer needed
        /// or before deletion.
        /// </summary>
        public void UnloadBluetooth()
        {
            try
            {
                // The link is closed before the library is unloaded. If Disconnect throws, Unload
                // is skipped and the exception is swallowed.
                wclClient.Disconnect();
                wclAPI.Unload();
            }
            catch { }
        }

        /// <summary>
        /// The SearchForLocators(searchSeconds) method will search for locators for an amount of time.
        /// Discovered locators will be added to the locatorList field.
        /// Call this method to refresh the locatorList with newly discovered locators.
        /// If the desired Locator does not appear in the list, increase the search seconds parameter.
        /// </summary>
        /// <param name="searchSeconds">The search seconds to search for locators. Locators are othened detected in 5 seconds.</param>
        public void SearchForLocators(byte searchSeconds)
        {
            wcl.wclBluetoothRadio wclRadio = GetSelectedRadio();
            if (wclRadio == null)
            {
                // Without a radio the search does nothing and reports nothing.
                return;
            }

            int ret;
            // Discovery returns before results are ready. locatorList is refreshed later in
            // wclBluetoothDiscovery_OnDiscoveryComplete.
            ret = wclBluetoothDiscovery.Discovery(wclRadio, searchSeconds);
            // An already-running discovery is not reported. Its results still arrive through
            // OnDiscoveryComplete.
            if (ret != wcl.wclErrors.WCL_E_DISCOVERY_ACTIVE)
                wcl.wclErrors.wclShowError(ret);
        }

        /// <summary>
        /// The SearchForLocators() method will search for locators for the default discovery time.
        /// Discovered locators will be added to the locatorList field.
        /// Call this method to refresh the locatorList with newly discovered locators.
        /// If the desired Locator does not appear in the list, use SearchForLocators(searchSeconds) with a longer time.
        /// </summary>
        public void SearchForLocators()
        {
            wcl.wclBluetoothRadio wclRadio = GetSelectedRadio();
            if (wclRadio == null)
            {
                return;
            }

            // Search for Bluetooth devices
            int ret;
            ret = wclBluetoothDiscovery.Discovery(wclRadio);   // Search for devices
            // An already-running discovery is not reported. Its results still arrive through
            // OnDiscoveryComplete.
            if (ret != wcl.wclErrors.WCL_E_DISCOVERY_ACTIVE)
                wcl.wclErrors.wclShowError(ret);
        }

        /// <summary>
        /// The ConnectToLocatorByName(locatorName) method
        /// You must supply the name of the Locator you wish to pair / connect to.
        /// This method works in conjunction with the locatorList field.
        /// </summary>
        /// <param name="locatorName">The locator name contained in the locatorList</param>
        /// <returns>result</returns>
        public bool ConnectToLocatorByName(string locatorName)
        {
            string locatorAddress;
            bool result;

            // Try to find the the Locator with the same Name
            // Pair and connect to its address
            locatorAddress = GetBluetoothAddress(locatorName);
            // When no entry matches, GetBluetoothAddress yields an empty address, and it is passed
            // on unchanged.
            result = ConnectToLocatorByAddress(locatorAddress);
            return result;
        }

        /// <summary>
        /// The ConnectToLocatorByAddress(locatorAddress) method
        /// You must supply the address of the Locator you wish to pair / connect to.
        /// This method is called internally by the ConnectToLocatorByName(locatorName) method.
        /// </summary>
        /// <param name="locatorAddress">The locator address that corresponds to the name contained in the locatorList</param>
        /// <returns>result</returns>
        public bool ConnectToLocatorByAddress(string locatorAddress)
        {
            bool result = true;

            wcl.wclBluetoothRadio wclRadio = GetSelectedRadio();
            if (wclRadio == null)
            {
                // Without a radio the connection fails before the current link is touched.
                return false;
            }

            // Any existing link is closed first so the new address, radio and service apply to a
            // fresh connection.
            wclClient.Disconnect();
            try
            {
                // Connect to the address on the radio
                wclClient.BluetoothParams.Address = locatorAddress;
                wclClient.BluetoothParams.Radio = wclRadio;
                wclClient.BluetoothParams.Service = wcl.wclUUIDs.SerialPortServiceClass_UUID;

                // Resize client read buffer
                // The default read buffer size is 1024. It was too small, resize it to 200k bytes so that no read buffer overflow occurs. 
                wclClient.Buffers.ReadBuffer = RECEIVE_BUFFER_SIZE;

                // Set transport type
                wclClient.Transport = wcl.wclTransport.wclTBluetooth;

                // Pair before connecting
                PairDevice(locatorAddress);

                // Try to Connect
                int ret = wclClient.Connect();
                if (ret == wcl.wclErrors.WCL_E_SUCCESS)
                {
                    // Successfully connected to Locator
                    result = true; 
                }
                else
                {
                    wcl.wclErrors.wclShowError(ret);
                    return false;
                }
            }
            catch (System.Exception)
            {
                // Exceptions return false without showing any error, unlike a failed Connect.
                return false;
            }
            return result;
        }

        /// <summary>
        /// The DisconnectFromLocator() method
        /// </summary>
        public void DisconnectFromLocator()
        {
            try
            {
                // Exceptions are swallowed, so calling this with no open link has no visible
                // effect.
                wclClient.Disconnect();
            }
            catch (System.Exception)
            { }
        }

        /// <summary>
        /// The UnpairLocatorByName(locatorName) method
        /// You must supply the name of the Locator you wish to unpair.
        /// This method works in conjunction with the locatorList field.
        /// </summary>
        /// <param name="locatorName">The locator name contained in the locatorList</param>
        /// <returns>result</returns>
        public bool UnpairLocatorByName(string locatorName)
        {
            // An empty name is rejected here, before any list lookup or radio access.
            if (locatorName == "")
                return false;

            string locatorAddress;
            bool result;

            // Try to find the the Locator with the same Name
            // Unpair its address
            locatorAddress = GetBluetoothAddress(locatorName);
            result = UnpairDevice(locatorAddress);
            return result;
        }

        /// <summary>
        /// The writeToChannel(buffer) method is used for writing to the connected Bluetooth device
        /// </summary>
        /// <param name="buffer">The byte buffer to be sent</param>
        /// <returns>bool - true if successfully send and false if not sent</returns>
        public bool writeToChannel(byte[] data)
        {
            try
            {
                // Only an exception gives false. A null array also ends here, because reading
                // data.Length throws inside the try.
                wclClient.Write(data, (uint)data.Length);
            }
            catch (System.Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// This is the next free index in receiveBuffer. It stays between 0 and
        /// RECEIVE_BUFFER_SIZE.
        /// </summary>
        protected int receiveInputPointer=0;

        public bool readFromChannel(out byte[] data)
        {
            // This returns the bytes gathered since the last read or the last wrap, then resets
            // the position. When nothing has arrived, the result is an empty array. It always
            // returns true.
            data = new byte[receiveInputPointer];
            Buffer.BlockCopy(receiveBuffer, 0, data, 0, receiveInputPointer);
            receiveInputPointer = 0;
            return true;
        }

        private void wclBluetoothDiscovery_OnDiscoveryStarted(object sender, wcl.wclBluetoothDiscoveryStartedEventArgs e)
        {
        }

        /// <summary>
        /// The wclBluetoothDiscovery OnDiscoveryComplete EventHandler method
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void wclBluetoothDiscovery_OnDiscoveryComplete(object sender, wcl.wclBluetoothDiscoveryCompleteEventArgs e)
        {
            uint i;
            string deviceName = "";

            if (e.Devices != null)
            {
                // The list is replaced only when the library delivers a device list. With a null
                // list the previous entries stay, but subscribers are still notified.
                locatorList.Clear();
                for (i = 0; i < e.Devices.Count; i++)
                {
                    wcl.wclBluetoothDevice device = e.Devices[i];
                    // Cleared for each device, so a name that cannot be read is not the previous
                    // device's name.
                    deviceName = "";
                    device.GetName(e.Radio, ref deviceName);

                    BluetoothLocatorIdentity locatorID = new BluetoothLocatorIdentity();
                    locatorID.name = deviceName;
                    locatorID.address = device.Address;
                    // Only names whose first seven characters match "ISERIES", ignoring case, are
                    // kept. "iSeries-7" is kept. A shorter name such as "iSer" fails the length
                    // test before Substring runs, so it cannot throw.
                    if (deviceName.Length >= 7 && deviceName.Substring(0, 7).ToUpper() == "ISERIES")
                    {
                        locatorList.Add(locatorID);
                    }
                }
            }

            // This is raised after every completed discovery, even when no matching device was
            // found.
            if (NotifyDiscoveryCompleteEventHandler != null)
            {
                NotifyDiscoveryCompleteEventHandler(this, new EventArgs());
            }
        }
        
        
        /// <summary>
        /// The wclClient "device connected" EventHandler
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void wclClient_OnConnect(object sender, wcl.wclConnectEventArgs e)
        {
        }

        /// <summary>
        /// The wclClient "device disconnected" EventHandler
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void wclClient_OnDisconnect(object sender, EventArgs e)
        {
            // Subscribers are notified on every disconnect reported by the client, including ones
            // this class requests.
            if (NotifyDisconnectHandler != null)
                NotifyDisconnectHandler();

        }

        /// <summary>
        /// The wclClient "data received event" EventHandler
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void wclClient_OnData(object sender, wcl.wclDataEventArgs e)
        {            
            // The write position goes back to zero when this chunk would reach or pass the end.
            // For example, at 199,990 a 10-byte chunk gives 200,000, which is not below
            // RECEIVE_BUFFER_SIZE, so the chunk is stored from index 0 and unread bytes are
            // overwritten.
            if ((receiveInputPointer + e.Data.Length) >= RECEIVE_BUFFER_SIZE)
            {
                // We have filled receiveBuffer. Go back to the beginning.
                receiveInputPointer = 0;
            }

            Buffer.BlockCopy(e.Data, 0, receiveBuffer, receiveInputPointer, e.Data.Length);
            receiveInputPointer += e.Data.Length;


            // Subscribers get only this chunk. The accumulated bytes are fetched separately
            // through readFromChannel.
            if (NotifyDataReceivedHandler != null)
                NotifyDataReceivedHandler(e.Data);
        }

        /// <summary>
        /// The device "PIN request" EventHandler.
        /// </summary>
        /// <param name="Sender"></param>
        /// <param name="e"></param>
        private void Device_OnPINRequest(object sender, wcl.wclBluetoothDevicePINRequestEventArgs e)
        {
            // Allow 12345 as the PIN to the locator
            e.PIN = "12345";
        }

        /// <summary>
        /// The PairDevice(devAddress) method.
        /// </summary>
        /// <param name="devAddress"></param>
        private void PairDevice(string devAddress)
        {
            try
            {
                wcl.wclBluetoothRadio wclRadio = GetSelectedRadio();
                // Pair the device
                int ret;
                wcl.wclBluetoothDevice device = new wcl.wclBluetoothDevice();
                device.Address = devAddress;
                // The handler is attached before Pair so the PIN request raised during pairing is
                // answered.
                device.OnPINRequest += new wcl.wclBluetoothDevicePINRequestEventHandler(this.Device_OnPINRequest);
                ret = device.Pair(wclRadio);
                if (ret != wcl.wclErrors.WCL_E_SUCCESS)
                {
                    wcl.wclErrors.wclShowError(ret);
                }
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// The UnpairDevice(devAddress) method
        /// </summary>
        /// <param name="devAddress"></param>
        /// <returns></returns>
        private bool UnpairDevice(string devAddress)
        {
            try
            {
                wcl.wclBluetoothRadio wclRadio = GetSelectedRadio();
                // Unpair the device
                int ret;
                wcl.wclBluetoothDevice device = new wcl.wclBluetoothDevice();
                device.Address = devAddress;
                // Any non-success code from Unpair becomes false. Unlike PairDevice, no error is
                // shown.
                ret = device.Unpair(wclRadio);
                if (ret != wcl.wclErrors.WCL_E_SUCCESS)
                {
                    return false;
                }
            }
            catch (System.Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The GetSelectedRadio() method.
        /// </summary>
        /// <returns>The first selected Radio</returns>
        private wcl.wclBluetoothRadio GetSelectedRadio()
        {
            wcl.wclBluetoothRadio wclRadio = null;

            wcl.wclBluetoothRadios wclRadios = new wcl.wclBluetoothRadios();
            // The first radio is always used. The result is null when enumeration fails or no
            // radio exists, and callers must handle that.
            if (wclBluetoothDiscovery.EnumRadios(wclRadios) == wcl.wclErrors.WCL_E_SUCCESS)
            {
                if (wclRadios.Count > 0)
                {
                    wclRadio = new wcl.wclBluetoothRadio();
                    wclRadio.Assign(wclRadios[0]);
                }
            }
            return wclRadio;
        }

        /// <summary>
        /// The GetBluetoothAddress(name) method
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        private string GetBluetoothAddress(string name)
        {
            // The first entry with an exactly equal, case-sensitive name wins, so a duplicate name
            // always resolves to the earlier entry.
            foreach (BluetoothLocatorIdentity locatorID in locatorList)
            {
                if (name == locatorID.name)
                    return locatorID.address;
            }
            // An empty string is returned when locatorList has no such name.
            return "";
        }
    }
}
