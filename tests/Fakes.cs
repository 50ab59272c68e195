using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;

namespace LorsaTro.SerialHelper.Tests
{
    /// <summary>
    /// Stands for Windows' port list; each call can be made to fail.
    /// </summary>
    internal sealed class FakeDiscovery : IPortDiscovery
    {
        public string[] Names = new string[0];
        public SerialPortInfo[] Details = new SerialPortInfo[0];
        public Exception StartError;
        public Exception DetailsError;
        public int DetailCalls;

        public event Action Changed;

        public void Start()
        {
            if (StartError != null) throw StartError;
        }

        public string[] GetPortNames()
        {
            return Names;
        }

        public SerialPortInfo[] GetPortDetails(string[] names)
        {
            Interlocked.Increment(ref DetailCalls);
            if (DetailsError != null) throw DetailsError;
            return names.Select(name => Details.FirstOrDefault(info => info.Port == name) ?? new SerialPortInfo { Port = name, Name = name }).ToArray();
        }

        public void RaiseChanged()
        {
            // Throws when the host has not subscribed.
            Changed();
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Stands for one Windows serial port; bytes arrive through Receive, and each call can fail.
    /// </summary>
    internal sealed class FakeConnection : ISerialConnection
    {
        private readonly Queue<byte> _incoming = new Queue<byte>();
        private Action<ISerialConnection> _dataReceived;
        public readonly List<byte> Written = new List<byte>();
        public Exception OpenError;
        public Exception WriteError;
        public Exception ReadError;

        public FakeConnection(string name)
        {
            PortName = name;
        }

        // A removed handler is still called: a serial port's event that was already on its way
        // arrives after the port is closed or replaced.
        public event Action<ISerialConnection> DataReceived
        {
            add { _dataReceived += value; }
            remove { }
        }

        public event Action<ISerialConnection, string> ErrorReceived;
        public string PortName { get; private set; }
        public bool IsOpen { get; private set; }

        public int BytesToRead
        {
            get { return _incoming.Count; }
        }

        public void Open()
        {
            if (OpenError != null) throw OpenError;
            IsOpen = true;
        }

        public void Close()
        {
            IsOpen = false;
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            if (ReadError != null) throw ReadError;
            int read = 0;
            while (read < count && _incoming.Count > 0) buffer[offset + read++] = _incoming.Dequeue();
            return read;
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            if (WriteError != null) throw WriteError;
            Written.AddRange(buffer.Skip(offset).Take(count));
        }

        public void Dispose()
        {
            IsOpen = false;
        }

        public void Receive(params byte[] bytes)
        {
            foreach (byte value in bytes) _incoming.Enqueue(value);
            if (_dataReceived != null) _dataReceived(this);
        }

        public void RaiseError(string error)
        {
            ErrorReceived(this, error);
        }
    }

    /// <summary>
    /// A ProtocolHost joined to the fakes as Program joins it to Windows, collecting what it emits.
    /// </summary>
    internal sealed class Harness : IDisposable
    {
        private readonly List<Dictionary<string, object>> _output = new List<Dictionary<string, object>>();
        public readonly FakeDiscovery Discovery = new FakeDiscovery();
        public readonly List<FakeConnection> Connections = new List<FakeConnection>();
        public readonly ProtocolHost Host;
        public Exception OpenError;
        public int LastBaud;

        public Harness(params string[] ports)
        {
            Discovery.Names = ports;
            Host = new ProtocolHost(Discovery, (name, baud) =>
            {
                LastBaud = baud;
                var connection = new FakeConnection(name) { OpenError = OpenError };
                Connections.Add(connection);
                return connection;
            }, payload =>
            {
                lock (_output) _output.Add((Dictionary<string, object>)payload);
            });
        }

        public Dictionary<string, object>[] Output
        {
            get { lock (_output) return _output.ToArray(); }
        }

        public Dictionary<string, object>[] Events(string type)
        {
            return Output.Where(payload => (string)payload["type"] == type).ToArray();
        }

        /// <summary>
        /// Handles one request line and returns its response.
        /// </summary>
        public Dictionary<string, object> Send(string line)
        {
            Host.HandleLine(line);
            return Events("response").Last();
        }

        public FakeConnection Open(string port)
        {
            Assert.True((bool)Send("{\"cmd\":\"open\",\"port\":\"" + port + "\"}")["success"]);
            return Connections.Last();
        }

        public static void WaitFor(Func<bool> condition)
        {
            Assert.True(SpinWait.SpinUntil(condition, 5000));
        }

        /// <summary>
        /// Scans again once the host's retry of the device details is due, half a second on.
        /// </summary>
        public void ScanAfterDetailsRetry()
        {
            Thread.Sleep(600);
            Host.MonitorPorts();
        }

        public void Dispose()
        {
            Host.Dispose();
        }
    }
}
