/*
 * Declares the two abstractions the helper works through: a byte-level serial connection that
 * raises data and error events, and a port discovery source that signals changes and lists ports
 * with their details.
 */
using System;

namespace LorsaTro.SerialHelper
{
    internal interface ISerialConnection : IDisposable
    {
        string PortName { get; }
        bool IsOpen { get; }
        int BytesToRead { get; }
        event Action<ISerialConnection> DataReceived;
        event Action<ISerialConnection, string> ErrorReceived;
        void Open();
        void Close();
        int Read(byte[] buffer, int offset, int count);
        void Write(byte[] buffer, int offset, int count);
    }

    internal interface IPortDiscovery : IDisposable
    {
        event Action Changed;
        void Start();
        string[] GetPortNames();
        SerialPortInfo[] GetPortDetails(string[] names);
    }

}
