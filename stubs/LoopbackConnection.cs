// Stand-in for a Windows serial port: a port with its transmit pin wired to its receive pin, so
// the bytes written come back as received bytes. It opens only while the folder holds its file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace LorsaTro.SerialHelper.StandIn
{
    internal sealed class LoopbackConnection : ISerialConnection
    {
        private readonly string _folder;
        private readonly Queue<byte> _received = new Queue<byte>();
        private bool _open;

        public LoopbackConnection(string folder, string name)
        {
            _folder = folder;
            PortName = name;
        }

        public event Action<ISerialConnection> DataReceived;

        // A wire has no framing or overrun errors, so this is never raised.
        public event Action<ISerialConnection, string> ErrorReceived { add { } remove { } }

        public string PortName { get; private set; }

        public bool IsOpen
        {
            get { lock (_received) return _open; }
        }

        public int BytesToRead
        {
            get { lock (_received) return _received.Count; }
        }

        public void Open()
        {
            // Windows answers a COM name that no device provides with an IOException.
            if (!File.Exists(Path.Combine(_folder, PortName))) throw new IOException("No device provides " + PortName + ".");
            lock (_received) _open = true;
        }

        public void Close()
        {
            lock (_received)
            {
                _open = false;
                _received.Clear();
            }
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            lock (_received)
            {
                if (!_open) throw new InvalidOperationException("The port is closed.");
                int read = 0;
                while (read < count && _received.Count > 0) buffer[offset + read++] = _received.Dequeue();
                return read;
            }
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            lock (_received)
            {
                if (!_open) throw new InvalidOperationException("The port is closed.");
                for (int index = 0; index < count; index++) _received.Enqueue(buffer[offset + index]);
            }
            // A serial port raises DataReceived on a thread of its own, never on the writer's.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                var handler = DataReceived;
                if (handler != null) handler(this);
            });
        }

        public void Dispose()
        {
            Close();
        }
    }
}
