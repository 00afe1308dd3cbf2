// Stand-in for InTheHand.Net (32feet.NET, the Bluetooth library), which no package registry
// serves in the version the program was written for. It holds only the members BluetoothManager
// and BluetoothClientEx call. These machines have no Bluetooth radio: PrimaryRadio is null and a
// listener cannot be made, as with 32feet on a machine without a Bluetooth stack. A client
// wraps a plain socket, and its remote address is that socket's remote IP address.
using System;
using System.Net;
using System.Net.Sockets;
using InTheHand.Net.Sockets;

namespace InTheHand.Net
{
    public class BluetoothAddress
    {
        readonly string _text;

        public BluetoothAddress(string text)
        {
            _text = text;
        }

        public override string ToString()
        {
            return _text;
        }
    }

    public class BluetoothEndPoint : EndPoint
    {
        public BluetoothEndPoint(BluetoothAddress address)
        {
            Address = address;
        }

        public BluetoothAddress Address { get; }
    }
}

namespace InTheHand.Net.Bluetooth
{
    public enum RadioMode
    {
        Discoverable
    }

    public class BluetoothRadio
    {
        /// <summary>No radio on these machines.</summary>
        public static BluetoothRadio PrimaryRadio
        {
            get { return null; }
        }

        public RadioMode Mode { get; set; }
    }

    public class BluetoothWin32AuthenticationEventArgs : EventArgs
    {
    }
}

namespace InTheHand.Net.Sockets
{
    public class BluetoothClient
    {
        public Socket Client { get; set; }

        public bool Connected
        {
            get { return Client != null && Client.Connected; }
        }

        public BluetoothEndPoint RemoteEndPoint
        {
            get { return new BluetoothEndPoint(new BluetoothAddress(((IPEndPoint)Client.RemoteEndPoint).Address.ToString())); }
        }

        public NetworkStream GetStream()
        {
            return new NetworkStream(Client, true);
        }

        public void Close()
        {
            if (Client != null)
                Client.Close();
        }
    }

    public class BluetoothListener
    {
        public BluetoothListener(Guid service)
        {
            throw new PlatformNotSupportedException("No Bluetooth radio.");
        }

        public Socket Server { get; }

        public void Start()
        {
            Server.Listen(int.MaxValue);
        }

        public void Stop()
        {
            Server.Close();
        }

        public BluetoothClient AcceptBluetoothClient()
        {
            return new BluetoothClient { Client = Server.Accept() };
        }
    }
}
