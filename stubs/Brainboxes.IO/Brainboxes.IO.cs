// Stand-in for Brainboxes.IO, the library of the ED-038 relay device, which no package serves
// here. It has only the members that RalroTor calls. Connect opens a TCP connection to the
// address ("host" or "host:port", port 9500 when none is given), so an absent device makes it
// throw; setting Outputs[n].Value sends the line "OUT n value" to the device.
using System;
using System.Net.Sockets;
using System.Text;

namespace Brainboxes.IO
{
    public interface IConnection
    {
        void Connect();
        void Disconnect();
        void Send(string line);
    }

    public class TCPConnection : IConnection
    {
        private string host;
        private int port = 9500;
        private TcpClient client;

        public TCPConnection(string address)
        {
            host = address;
            int colon = address.LastIndexOf(':');
            if (colon > 0)
            {
                host = address.Substring(0, colon);
                port = int.Parse(address.Substring(colon + 1));
            }
        }

        public void Connect()
        {
            client = new TcpClient();
            client.Connect(host, port);
        }

        public void Disconnect()
        {
            if (client != null) client.Close();
            client = null;
        }

        public void Send(string line)
        {
            if (client == null) throw new InvalidOperationException("Not connected");
            byte[] bytes = Encoding.ASCII.GetBytes(line + "\n");
            client.GetStream().Write(bytes, 0, bytes.Length);
        }
    }

    public class IOLine
    {
        private IConnection connection;
        private int index;
        private int value;

        public IOLine(IConnection connection, int index)
        {
            this.connection = connection;
            this.index = index;
        }

        public int Value
        {
            get { return value; }
            set { connection.Send("OUT " + index + " " + value); this.value = value; }
        }
    }

    public abstract class EDDevice
    {
        private IConnection connection;
        public string Label { get; set; }
        public IOLine[] Outputs { get; }

        protected EDDevice(IConnection connection, int outputs)
        {
            this.connection = connection;
            Outputs = new IOLine[outputs];
            for (int i = 0; i < outputs; i++) Outputs[i] = new IOLine(connection, i);
        }

        public void Connect() { connection.Connect(); }
        public void Disconnect() { connection.Disconnect(); }
    }

    /// <summary>The ED-038: four relay outputs.</summary>
    public class ED038 : EDDevice
    {
        public ED038(IConnection connection) : base(connection, 4) { }
    }
}
