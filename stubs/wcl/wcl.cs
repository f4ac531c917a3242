// Stand-in for the wcl Bluetooth library, which cannot be had here. It holds only the members that
// BluetoothLocatorManager calls. There is one radio; a discovery lists the devices named in the
// environment variable WCL_STANDIN_DEVICES ("name=host:port;..."), each device's Address being its
// host:port; a device listed with no name is one whose name cannot be read. A client connects to
// that address over TCP. Pairing always succeeds.
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;

namespace wcl
{
    public static class wclErrors
    {
        public const int WCL_E_SUCCESS = 0;
        public const int WCL_E_DISCOVERY_ACTIVE = 1;
        public const int WCL_E_CONNECT_FAILED = 2;
        public const int WCL_E_NAME_NOT_READ = 3;

        public static void wclShowError(int error)
        {
            if (error != WCL_E_SUCCESS)
                Console.WriteLine("wcl error " + error);
        }
    }

    public static class wclUUIDs
    {
        public static readonly Guid SerialPortServiceClass_UUID = new Guid("00001101-0000-1000-8000-00805F9B34FB");
    }

    public enum wclTransport { wclTBluetooth }

    /// <summary>
    /// Events are posted to the SynchronizationContext that was current when the object was made,
    /// as the library raises them on the thread that created it; without one they run on the
    /// worker thread.
    /// </summary>
    public abstract class wclEventSource
    {
        private readonly SynchronizationContext context = SynchronizationContext.Current;

        protected void raise(Action action)
        {
            if (context != null)
                context.Post(delegate { action(); }, null);
            else
                action();
        }
    }

    public class wclAPI
    {
        public void Load() { }
        public void Unload() { }
    }

    public class wclAuthenticator { }

    public class wclBluetoothRadio
    {
        public void Assign(wclBluetoothRadio radio) { }
    }

    public class wclBluetoothRadios
    {
        private readonly List<wclBluetoothRadio> radios = new List<wclBluetoothRadio>();
        internal void Add(wclBluetoothRadio radio) { radios.Add(radio); }
        public int Count { get { return radios.Count; } }
        public wclBluetoothRadio this[int index] { get { return radios[index]; } }
    }

    public class wclBluetoothDevicePINRequestEventArgs : EventArgs
    {
        public string PIN { get; set; }
    }
    public delegate void wclBluetoothDevicePINRequestEventHandler(object sender, wclBluetoothDevicePINRequestEventArgs e);

    public class wclBluetoothDevice
    {
        internal string name = "";
        public string Address { get; set; }
        public event wclBluetoothDevicePINRequestEventHandler OnPINRequest;

        /// <summary>
        /// A name that cannot be read leaves deviceName as it was.
        /// </summary>
        public int GetName(wclBluetoothRadio radio, ref string deviceName)
        {
            if (name == "")
                return wclErrors.WCL_E_NAME_NOT_READ;
            deviceName = name;
            return wclErrors.WCL_E_SUCCESS;
        }

        public int Pair(wclBluetoothRadio radio)
        {
            if (OnPINRequest != null)
                OnPINRequest(this, new wclBluetoothDevicePINRequestEventArgs());
            return wclErrors.WCL_E_SUCCESS;
        }

        public int Unpair(wclBluetoothRadio radio)
        {
            return wclErrors.WCL_E_SUCCESS;
        }
    }

    public class wclBluetoothDevices
    {
        private readonly List<wclBluetoothDevice> devices = new List<wclBluetoothDevice>();
        internal void Add(wclBluetoothDevice device) { devices.Add(device); }
        public uint Count { get { return (uint)devices.Count; } }
        public wclBluetoothDevice this[uint index] { get { return devices[(int)index]; } }
    }

    public class wclBluetoothDiscoveryStartedEventArgs : EventArgs
    {
        public wclBluetoothRadio Radio { get; internal set; }
    }
    public delegate void wclBluetoothDiscoveryStartedEventHandler(object sender, wclBluetoothDiscoveryStartedEventArgs e);

    public class wclBluetoothDiscoveryCompleteEventArgs : EventArgs
    {
        public wclBluetoothRadio Radio { get; internal set; }
        public wclBluetoothDevices Devices { get; internal set; }
    }
    public delegate void wclBluetoothDiscoveryCompleteEventHandler(object sender, wclBluetoothDiscoveryCompleteEventArgs e);

    public class wclBluetoothDiscovery : wclEventSource
    {
        private static readonly wclBluetoothRadio radio = new wclBluetoothRadio();
        private int active;

        public event wclBluetoothDiscoveryStartedEventHandler OnDiscoveryStarted;
        public event wclBluetoothDiscoveryCompleteEventHandler OnDiscoveryComplete;

        public int EnumRadios(wclBluetoothRadios radios)
        {
            radios.Add(radio);
            return wclErrors.WCL_E_SUCCESS;
        }

        public int Discovery(wclBluetoothRadio radio)
        {
            return Discovery(radio, 0);
        }

        /// <summary>
        /// Returns at once; the devices arrive through OnDiscoveryComplete. The environment
        /// variable is read on each discovery, so a device can appear between two searches.
        /// </summary>
        public int Discovery(wclBluetoothRadio radio, byte seconds)
        {
            if (Interlocked.Exchange(ref active, 1) == 1)
                return wclErrors.WCL_E_DISCOVERY_ACTIVE;

            new Thread(delegate ()
            {
                raise(delegate { if (OnDiscoveryStarted != null) OnDiscoveryStarted(this, new wclBluetoothDiscoveryStartedEventArgs { Radio = radio }); });
                wclBluetoothDevices devices = new wclBluetoothDevices();
                string list = Environment.GetEnvironmentVariable("WCL_STANDIN_DEVICES") ?? "";
                foreach (string entry in list.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] parts = entry.Split(new[] { '=' }, 2);
                    if (parts.Length == 2)
                        devices.Add(new wclBluetoothDevice { name = parts[0], Address = parts[1] });
                }
                active = 0;
                raise(delegate { if (OnDiscoveryComplete != null) OnDiscoveryComplete(this, new wclBluetoothDiscoveryCompleteEventArgs { Radio = radio, Devices = devices }); });
            }) { IsBackground = true }.Start();
            return wclErrors.WCL_E_SUCCESS;
        }
    }

    public class wclBluetoothParams
    {
        public string Address { get; set; }
        public wclBluetoothRadio Radio { get; set; }
        public Guid Service { get; set; }
    }

    public class wclBuffers
    {
        public int ReadBuffer { get; set; } = 1024;
    }

    public class wclConnectEventArgs : EventArgs { }
    public delegate void wclConnectEventHandler(object sender, wclConnectEventArgs e);

    public class wclDataEventArgs : EventArgs
    {
        public byte[] Data { get; internal set; }
    }
    public delegate void wclDataEventHandler(object sender, wclDataEventArgs e);

    public class wclClient : wclEventSource
    {
        private TcpClient link;

        public wclBluetoothParams BluetoothParams { get; } = new wclBluetoothParams();
        public wclBuffers Buffers { get; } = new wclBuffers();
        public wclTransport Transport { get; set; }

        public event wclConnectEventHandler OnConnect;
        public event wclDataEventHandler OnData;
        public event EventHandler OnDisconnect;

        /// <summary>
        /// Opens the TCP link to the host:port address and starts reading it. Each chunk read is
        /// raised through OnData; OnDisconnect follows when the device closes the link.
        /// </summary>
        public int Connect()
        {
            string address = BluetoothParams.Address ?? "";
            int colon = address.LastIndexOf(':');
            int port;
            if (colon < 0 || !int.TryParse(address.Substring(colon + 1), out port))
                return wclErrors.WCL_E_CONNECT_FAILED;

            TcpClient client = new TcpClient();
            try
            {
                client.Connect(address.Substring(0, colon), port);
            }
            catch (SocketException)
            {
                client.Close();
                return wclErrors.WCL_E_CONNECT_FAILED;
            }
            link = client;
            raise(delegate { if (OnConnect != null) OnConnect(this, new wclConnectEventArgs()); });

            new Thread(delegate ()
            {
                byte[] buffer = new byte[Buffers.ReadBuffer];
                try
                {
                    NetworkStream stream = client.GetStream();
                    int count;
                    while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        byte[] data = new byte[count];
                        Buffer.BlockCopy(buffer, 0, data, 0, count);
                        raise(delegate { if (OnData != null) OnData(this, new wclDataEventArgs { Data = data }); });
                    }
                }
                catch (Exception) { }
                client.Close();
                // A link closed by Disconnect() has already been let go and raises nothing.
                if (Interlocked.CompareExchange(ref link, null, client) == client)
                    raise(delegate { if (OnDisconnect != null) OnDisconnect(this, EventArgs.Empty); });
            }) { IsBackground = true }.Start();
            return wclErrors.WCL_E_SUCCESS;
        }

        public void Disconnect()
        {
            TcpClient client = Interlocked.Exchange(ref link, null);
            if (client != null)
                client.Close();
        }

        public void Write(byte[] data, uint size)
        {
            link.GetStream().Write(data, 0, (int)size);
        }
    }
}
