/*
 * Wraps a System.IO.Ports SerialPort behind the connection interface. It fixes the line settings
 * at construction and relays the port's data and error events with the wrapper itself as sender.
 * All other members pass straight through to the port.
 */
using System;
using System.IO.Ports;

namespace LorsaTro.SerialHelper
{
    internal sealed class SerialConnection : ISerialConnection
    {
        private readonly SerialPort _port;

        public SerialConnection(string name, int baud)
        {
            // Line settings are fixed here: 8 data bits, no parity, one stop bit and no handshake.
            // A read gives up after 500 ms and a write after 1000 ms, each with a timeout
            // exception.
            _port = new SerialPort(name, baud, Parity.None, 8, StopBits.One)
            {
                Handshake = Handshake.None,
                ReadTimeout = 500,
                WriteTimeout = 1000,
                ReadBufferSize = 64 * 1024,
                WriteBufferSize = 8192
            };
            _port.DataReceived += delegate(object sender, SerialDataReceivedEventArgs args)
            {
                // Copying the delegate to a local before the null check stops an unsubscribe on
                // another thread from clearing it between check and call. SerialPort raises these
                // events on a worker thread.
                var handler = DataReceived;
                if (handler != null) handler(this);
            };
            _port.ErrorReceived += delegate(object sender, SerialErrorReceivedEventArgs args)
            {
                var handler = ErrorReceived;
                // The error kind reaches listeners only as the enum member's name.
                if (handler != null) handler(this, args.EventType.ToString());
            };
        }

        public event Action<ISerialConnection> DataReceived;
        public event Action<ISerialConnection, string> ErrorReceived;
        public string PortName { get { return _port.PortName; } }
        public bool IsOpen { get { return _port.IsOpen; } }
        public int BytesToRead { get { return _port.BytesToRead; } }
        public void Open() { _port.Open(); }
        public void Close() { _port.Close(); }
        public int Read(byte[] buffer, int offset, int count) { return _port.Read(buffer, offset, count); }
        public void Write(byte[] buffer, int offset, int count) { _port.Write(buffer, offset, count); }
        public void Dispose() { _port.Dispose(); }
    }
}
