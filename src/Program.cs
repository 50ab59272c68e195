/*
 * Runs a JSON-lines bridge between a client on standard input and output and one serial port at a
 * time. Each input line is a request naming a command: list ports, open or close a port, send text
 * or hex bytes, or shut down. Each request gets a response carrying its id, and unrequested events
 * (ready, state, data, error, portsChanged) are written as they happen. A one-second timer and
 * device-change notifications both drive the same inventory refresh, which caches port details,
 * closes an open port whose device vanished or was replaced, and reports list changes. The open
 * port and a session counter are shared across threads under locks taken in the order inventory,
 * operation, port, output.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace LorsaTro.SerialHelper
{
    internal static class Program
    {
        private static int Main()
        {
            // Both streams use UTF-8 without a byte-order mark, so no preamble bytes come before
            // the first JSON line.
            Console.InputEncoding = new UTF8Encoding(false);
            Console.OutputEncoding = new UTF8Encoding(false);
            try
            {
                // Leaving the using block disposes the host, which stops monitoring and releases
                // any open port.
                using (var host = new ProtocolHost())
                {
                    return host.Run();
                }
            }
            catch (Exception error)
            {
                // Unhandled failures go to standard error so that standard output carries only
                // protocol lines.
                Console.Error.WriteLine(error);
                return 1;
            }
        }
    }

    internal sealed class ProtocolHost : IDisposable
    {
        private readonly IPortDiscovery _discovery;
        private readonly Func<string, int, ISerialConnection> _createPort;
        private readonly Action<object> _output;
        /// <summary>
        /// Used only to parse incoming request lines, and it accepts up to 4 MiB of JSON per line.
        /// </summary>
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 };
        /// <summary>
        /// Nested locks are always taken in the order _inventoryLock, _operationLock, _portLock,
        /// _outputLock. _operationLock serializes open, close, write and reconcile steps. _portLock
        /// guards _port, _openedPortInfo and _session.
        /// </summary>
        private readonly object _outputLock = new object();
        private readonly object _portLock = new object();
        private readonly object _operationLock = new object();
        private readonly object _inventoryLock = new object();
        private ISerialConnection _port;
        private SerialPortInfo _openedPortInfo;
        /// <summary>
        /// Incremented on every open attempt and every close. Data and error events carry it, so
        /// handlers can drop events that belong to an earlier connection.
        /// </summary>
        private long _session;
        private volatile bool _disposed;
        private Timer _monitor;
        /// <summary>
        /// Set to 1 with Interlocked while a MonitorPorts pass runs, so an overlapping timer tick
        /// or notification returns at once instead of queuing.
        /// </summary>
        private int _monitorRunning;
        /// <summary>
        /// Bumped on each discovery change. A refresh records the value it observed in
        /// _completedInventoryRevision, so a change that arrives during a refresh still leaves the
        /// two unequal for the next pass. The -1 start makes the first pass count as pending.
        /// </summary>
        private long _inventoryRevision;
        private long _completedInventoryRevision = -1;
        private SerialPortInfo[] _knownPorts;
        private string[] _knownPortNames;
        /// <summary>
        /// Serialized protocol form of the last list announced in portsChanged.
        /// </summary>
        private string _inventoryFingerprint;
        /// <summary>
        /// The last reported failure messages are kept so that a repeating error is emitted once,
        /// until it changes or a success clears it.
        /// </summary>
        private string _inventoryFailure;
        private string _metadataFailure;
        private DateTime _lastDetailsRefresh;
        /// <summary>
        /// Counts the extra detail refreshes still due after a change. They are spaced at least 500
        /// ms apart.
        /// </summary>
        private int _metadataRetries;
        public ProtocolHost()
            : this(new WindowsPortDiscovery(), (name, baud) => new SerialConnection(name, baud), null)
        {
        }

        /// <summary>
        /// A null output sink means payloads are serialized to JSON and written to standard output.
        /// </summary>
        internal ProtocolHost(IPortDiscovery discovery, Func<string, int, ISerialConnection> createPort, Action<object> output)
        {
            _discovery = discovery;
            _createPort = createPort;
            _output = output;
        }

        /// <summary>
        /// Emits ready, starts monitoring, then handles lines until end of input or a shutdown
        /// command. Both exits return 0.
        /// </summary>
        public int Run()
        {
            Emit(new Dictionary<string, object> { { "type", "ready" }, { "version", "1.2.0" } });
            StartMonitoring();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (String.IsNullOrWhiteSpace(line)) continue;
                if (HandleLine(line)) return 0;
            }
            return 0;
        }

        /// <summary>
        /// Returns true only for shutdown. Any exception, including a JSON parse failure, becomes a
        /// failure response. Because id and cmd start empty, an unparsable line gets a response
        /// with an empty id.
        /// </summary>
        internal bool HandleLine(string line)
        {
            string id = String.Empty;
            string cmd = String.Empty;
            try
            {
                var request = _json.Deserialize<Dictionary<string, object>>(line);
                id = GetString(request, "id", String.Empty);
                cmd = GetString(request, "cmd", String.Empty);
                switch (cmd)
                {
                    case "listPorts":
                        // Returns raw names straight from discovery, bypassing the cached
                        // inventory.
                        Respond(id, new Dictionary<string, object> { { "ports", _discovery.GetPortNames() } });
                        return false;
                    case "listPortDetails":
                        // Goes through the cached inventory, so it may trigger a refresh that
                        // emits portsChanged before this response.
                        Respond(id, new Dictionary<string, object> { { "ports", RefreshPortInventory().Select(info => info.ToProtocol()).ToArray() } });
                        return false;
                    case "open":
                        lock (_operationLock)
                        {
                            // A missing or non-integer baud falls back to 2000000. The response is
                            // built inside the same lock, so it reflects the state this open
                            // produced.
                            OpenPort(GetString(request, "port", String.Empty), GetInt(request, "baud", 2000000));
                            Respond(id, ConnectionState());
                        }
                        return false;
                    case "close":
                        lock (_operationLock)
                        {
                            ClosePort("closed");
                            Respond(id, ConnectionState());
                        }
                        return false;
                    case "sendText":
                        // Defaults are UTF-8 and no line ending. The response reports the number
                        // of encoded bytes written.
                        int textBytes = SendText(GetString(request, "data", String.Empty), GetString(request, "encoding", "utf-8"), GetString(request, "lineEnding", "none"));
                        Respond(id, new Dictionary<string, object> { { "bytes", textBytes } });
                        return false;
                    case "sendHex":
                        int hexBytes = SendHex(GetString(request, "data", String.Empty));
                        Respond(id, new Dictionary<string, object> { { "bytes", hexBytes } });
                        return false;
                    case "shutdown":
                        // The port is closed before responding, and returning true ends the read
                        // loop in Run.
                        lock (_operationLock) ClosePort("shutdown");
                        Respond(id, new Dictionary<string, object> { { "stopped", true } });
                        return true;
                    default:
                        throw new InvalidOperationException("不支持的命令：" + cmd);
                }
            }
            catch (Exception error)
            {
                // Only open and close failures also carry open, port and session, so the client
                // can resync its connection state.
                RespondError(id, error.Message, cmd == "open" || cmd == "close");
                return false;
            }
        }

        /// <summary>
        /// The handler is attached before Start so that no early notification is missed. If
        /// notifications fail, the timer still polls, first at once and then every 1000 ms.
        /// </summary>
        private void StartMonitoring()
        {
            _discovery.Changed += DiscoveryChanged;
            try { _discovery.Start(); }
            catch (Exception error) { EmitError("设备通知不可用，使用串口轮询：" + error.Message); }
            _monitor = new Timer(_ => MonitorPorts(), null, 0, 1000);
        }

        private void DiscoveryChanged()
        {
            // The revision is bumped before queuing, so even if the queued pass finds another pass
            // running and returns, a later tick still sees the revision as pending.
            Interlocked.Increment(ref _inventoryRevision);
            ThreadPool.QueueUserWorkItem(_ => MonitorPorts());
        }

        internal void MonitorPorts()
        {
            if (_disposed || Interlocked.Exchange(ref _monitorRunning, 1) != 0) return;
            try
            {
                RefreshPortInventory();
                // Clearing the failure lets a later recurrence of the same message be reported
                // again.
                _inventoryFailure = null;
            }
            catch (Exception error)
            {
                if (!_disposed && _inventoryFailure != error.Message)
                {
                    _inventoryFailure = error.Message;
                    EmitError("读取串口列表失败，保留最近的设备列表：" + error.Message);
                }
            }
            finally { Interlocked.Exchange(ref _monitorRunning, 0); }
        }

        /// <summary>
        /// Returns the cached list unless something is due. For example, after names change,
        /// _metadataRetries becomes 2 and this pass refreshes and drops it to 1. The next timer
        /// tick, over 500 ms later, refreshes again and drops it to 0. After that, details refresh
        /// only every 10 seconds unless names or the revision change.
        /// </summary>
        private SerialPortInfo[] RefreshPortInventory()
        {
            lock (_inventoryLock)
            {
                if (_disposed) throw new ObjectDisposedException("ProtocolHost");
                long observedRevision = Interlocked.Read(ref _inventoryRevision);
                string[] names = _discovery.GetPortNames();
                // A vanished open port is closed before the slower detail lookup.
                ReconcilePortNames(names);
                // The comparison is case-insensitive but order-sensitive, so a reordered list also
                // counts as a change.
                bool registryInventoryChanged = _knownPortNames == null || !_knownPortNames.SequenceEqual(names, StringComparer.OrdinalIgnoreCase);
                bool interruptedInventoryPending = observedRevision != _completedInventoryRevision;
                if (registryInventoryChanged || interruptedInventoryPending) _metadataRetries = 2;
                bool detailRefreshDue = DateTime.UtcNow - _lastDetailsRefresh > TimeSpan.FromSeconds(10);
                bool metadataRetryDue = _metadataRetries > 0 && DateTime.UtcNow - _lastDetailsRefresh > TimeSpan.FromMilliseconds(500);
                if (_knownPorts != null && !registryInventoryChanged && !interruptedInventoryPending && !detailRefreshDue && !metadataRetryDue) return _knownPorts;
                SerialPortInfo[] ports;
                try
                {
                    ports = _discovery.GetPortDetails(names);
                    _metadataFailure = null;
                }
                catch (Exception metadataError)
                {
                    // When detail lookup fails, each port is still listed under its bare name so
                    // it can be chosen manually.
                    ports = names.Select(name => new SerialPortInfo { Port = name, Name = name }).ToArray();
                    if (!_disposed && _metadataFailure != metadataError.Message)
                    {
                        _metadataFailure = metadataError.Message;
                        EmitError("读取串口设备信息失败，仅提供 COM 端口供手动选择：" + metadataError.Message);
                    }
                }
                // Checked again after the discovery calls, so a host disposed meanwhile does not
                // update the cache or emit events.
                if (_disposed) throw new ObjectDisposedException("ProtocolHost");
                // The fingerprint covers every reported field, so a change in vid, pid or other
                // details also triggers portsChanged, not just a change of names.
                string serializedPorts = new JavaScriptSerializer().Serialize(ports.Select(info => info.ToProtocol()).ToArray());
                _knownPortNames = names;
                _knownPorts = ports;
                _completedInventoryRevision = observedRevision;
                _lastDetailsRefresh = DateTime.UtcNow;
                if (_metadataRetries > 0) _metadataRetries--;
                // Compares the open port against the fresh details to catch a different device now
                // using the same name.
                ReconcilePortInstances(ports);
                if (serializedPorts != _inventoryFingerprint)
                {
                    _inventoryFingerprint = serializedPorts;
                    Emit(new Dictionary<string, object> { { "type", "portsChanged" }, { "ports", ports.Select(info => info.ToProtocol()).ToArray() } });
                }
                return ports;
            }
        }

        /// <summary>
        /// Closes the open port, reason removed, when its name is no longer listed. It holds
        /// _operationLock so the close cannot interleave with an open or write.
        /// </summary>
        private void ReconcilePortNames(string[] names)
        {
            lock (_operationLock)
            {
                ISerialConnection port;
                lock (_portLock) port = _port;
                if (port != null && !names.Contains(port.PortName, StringComparer.OrdinalIgnoreCase)) CloseRemovedPort();
            }
        }

        /// <summary>
        /// If both the opened record and the current entry have an InstanceId and they differ, the
        /// device behind the name has changed and the port is closed. If the opened record has no
        /// InstanceId yet, the current entry becomes its baseline.
        /// </summary>
        private void ReconcilePortInstances(SerialPortInfo[] ports)
        {
            lock (_operationLock)
            {
                ISerialConnection port;
                SerialPortInfo opened;
                lock (_portLock) { port = _port; opened = _openedPortInfo; }
                if (port == null) return;
                SerialPortInfo current = ports.FirstOrDefault(info => String.Equals(info.Port, port.PortName, StringComparison.OrdinalIgnoreCase));
                if (opened != null && current != null && !String.IsNullOrEmpty(opened.InstanceId) && !String.IsNullOrEmpty(current.InstanceId) && !String.Equals(opened.InstanceId, current.InstanceId, StringComparison.OrdinalIgnoreCase))
                {
                    CloseRemovedPort();
                    return;
                }
                if ((opened == null || String.IsNullOrEmpty(opened.InstanceId)) && current != null)
                {
                    lock (_portLock) _openedPortInfo = current;
                }
            }
        }

        private void CloseRemovedPort()
        {
            // Close failures become an error event instead of aborting the inventory refresh.
            try { ClosePort("removed"); }
            catch (Exception error) { EmitError("设备已拔出，释放串口失败：" + error.Message); }
        }

        private void OpenPort(string portName, int baudRate)
        {
            // Arguments are validated before the existing port is closed, so an invalid request
            // leaves the current connection intact.
            if (String.IsNullOrWhiteSpace(portName)) throw new ArgumentException("请选择串口。");
            if (baudRate <= 0) throw new ArgumentOutOfRangeException("baudRate", "波特率必须大于 0。");

            // Any existing port is closed first, even when reopening the same name, which emits a
            // closed state event.
            ClosePort("closed");
            var candidate = _createPort(portName, baudRate);
            // Together with the increment in ClosePort, each open advances the session by two. For
            // example, session 4 becomes 5 on close and 6 here, and opened reports 6.
            lock (_portLock) _session++;
            candidate.DataReceived += PortDataReceived;
            candidate.ErrorReceived += PortErrorReceived;
            try
            {
                candidate.Open();
                lock (_portLock)
                {
                    _port = candidate;
                    // Details come from the cached list and may be null until a later refresh
                    // fills them in through ReconcilePortInstances.
                    SerialPortInfo[] refreshedPorts = _knownPorts;
                    _openedPortInfo = refreshedPorts == null
                        ? null
                        : refreshedPorts.FirstOrDefault(info => String.Equals(info.Port, portName, StringComparison.OrdinalIgnoreCase));
                    // Emitted inside _portLock, where _port was just assigned, so no data event
                    // for this port can be written before opened.
                    EmitState(true, candidate.PortName, "opened");
                }
            }
            catch
            {
                // On failure the handlers are detached, the connection is disposed and openFailed
                // is reported. The exception is then rethrown so the request gets an error
                // response.
                candidate.DataReceived -= PortDataReceived;
                candidate.ErrorReceived -= PortErrorReceived;
                try { candidate.Dispose(); } catch { }
                lock (_portLock) EmitState(false, String.Empty, "openFailed");
                throw;
            }
        }

        /// <summary>
        /// Clears the shared state and emits a state event even when nothing was open. Handlers are
        /// detached before Close, and Dispose runs in finally even if Close throws. A Close
        /// exception still reaches the caller.
        /// </summary>
        private void ClosePort(string reason)
        {
            ISerialConnection port;
            lock (_portLock)
            {
                port = _port;
                _port = null;
                _openedPortInfo = null;
                _session++;
                EmitState(false, String.Empty, reason);
            }
            if (port == null) return;
            port.DataReceived -= PortDataReceived;
            port.ErrorReceived -= PortErrorReceived;
            try { if (port.IsOpen) port.Close(); }
            finally { port.Dispose(); }
        }

        private int SendText(string text, string encodingName, string lineEndingName)
        {
            byte[] bytes = EncodeText(text, encodingName, lineEndingName);
            SendBytes(bytes);
            return bytes.Length;
        }

        /// <summary>
        /// Unknown encoding names fall back to UTF-8 without a byte-order mark, and unknown line
        /// endings to none. For example, text AT with ascii and crlf becomes 41 54 0D 0A, four
        /// bytes.
        /// </summary>
        private static byte[] EncodeText(string text, string encodingName, string lineEndingName)
        {
            Encoding encoding;
            switch ((encodingName ?? String.Empty).Trim().ToLowerInvariant())
            {
                case "gbk":
                case "gb2312":
                    // Both gbk and gb2312 map to code page 936.
                    encoding = Encoding.GetEncoding(936);
                    break;
                case "ascii":
                    encoding = Encoding.ASCII;
                    break;
                default:
                    encoding = new UTF8Encoding(false);
                    break;
            }
            string lineEnding;
            switch ((lineEndingName ?? String.Empty).Trim().ToLowerInvariant())
            {
                case "cr":
                    lineEnding = "\r";
                    break;
                case "lf":
                    lineEnding = "\n";
                    break;
                case "crlf":
                    lineEnding = "\r\n";
                    break;
                default:
                    lineEnding = String.Empty;
                    break;
            }
            return encoding.GetBytes((text ?? String.Empty) + lineEnding);
        }

        private int SendHex(string text)
        {
            byte[] bytes = ParseHex(text);
            SendBytes(bytes);
            return bytes.Length;
        }

        /// <summary>
        /// A port object that reports itself closed is treated as an I/O failure and released.
        /// Empty data succeeds without writing, which happens when text is empty and no line ending
        /// is chosen.
        /// </summary>
        private void SendBytes(byte[] data)
        {
            lock (_operationLock)
            {
                ISerialConnection port;
                lock (_portLock) port = _port;
                if (port == null) throw new InvalidOperationException("串口尚未打开。");
                if (!port.IsOpen)
                {
                    try { ClosePort("ioError"); } catch { }
                    throw new InvalidOperationException("串口尚未打开。");
                }
                try
                {
                    if (data.Length > 0) port.Write(data, 0, data.Length);
                }
                catch (TimeoutException)
                {
                    // Timeouts are rethrown without closing, so the connection survives a slow
                    // write.
                    throw;
                }
                catch
                {
                    // Any other write failure releases the port as ioError before the error
                    // reaches the response.
                    try { ClosePort("ioError"); } catch { }
                    throw;
                }
            }
        }

        /// <summary>
        /// Every 0x is removed without regard to case, and the input is split on whitespace, comma,
        /// semicolon, colon or dash. Each piece must be exactly two characters, unless the input is
        /// a single piece of even length, which is cut into pairs. For example, 0xAA,0x55 01 and
        /// AA5501 both give AA 55 01, while AA 5501 is rejected.
        /// </summary>
        private static byte[] ParseHex(string text)
        {
            string compact = (text ?? String.Empty).Trim();
            if (compact.Length == 0) throw new FormatException("HEX 数据不能为空。");
            string[] parts = Regex.Split(Regex.Replace(compact, "(?i)0x", String.Empty), "[\\s,;:\\-]+");
            var bytes = new List<string>();
            foreach (string part in parts.Where(value => value.Length > 0))
            {
                if (part.Length == 2) bytes.Add(part);
                else if (parts.Length == 1 && part.Length % 2 == 0)
                {
                    for (int index = 0; index < part.Length; index += 2) bytes.Add(part.Substring(index, 2));
                }
                else throw new FormatException("HEX 数据必须由两位十六进制字节组成，例如：AA 55 01。");
            }
            if (bytes.Count == 0) throw new FormatException("HEX 数据不能为空。");
            var result = new byte[bytes.Count];
            for (int index = 0; index < result.Length; index++)
            {
                byte value;
                if (!Byte.TryParse(bytes[index], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value))
                    throw new FormatException("无效的 HEX 字节：" + bytes[index]);
                result[index] = value;
            }
            return result;
        }

        /// <summary>
        /// The session is captured under the lock, and reading happens outside it. The loop reads
        /// until the reported count is filled or Read returns nothing, and a short read shrinks the
        /// buffer. Port and session are checked again before emitting, so bytes from a port closed
        /// or reopened during the read are dropped.
        /// </summary>
        private void PortDataReceived(ISerialConnection port)
        {
            long session;
            lock (_portLock)
            {
                if (!ReferenceEquals(port, _port)) return;
                session = _session;
            }
            try
            {
                int requested = port.BytesToRead;
                if (requested <= 0) return;
                byte[] buffer = new byte[requested];
                int read = 0;
                while (read < buffer.Length)
                {
                    int count = port.Read(buffer, read, buffer.Length - read);
                    if (count <= 0) break;
                    read += count;
                }
                if (read <= 0) return;
                if (read != buffer.Length) Array.Resize(ref buffer, read);
                lock (_portLock)
                {
                    if (!ReferenceEquals(port, _port) || session != _session) return;
                    // Data is sent as base64 with its byte length and a local round-trip
                    // timestamp.
                    Emit(new Dictionary<string, object>
                    {
                        { "type", "data" }, { "session", session }, { "data", Convert.ToBase64String(buffer) }, { "length", buffer.Length }, { "timestamp", DateTimeOffset.Now.ToString("o") }
                    });
                }
            }
            catch (TimeoutException error)
            {
                // A receive timeout is reported but keeps the port open.
                EmitPortError(port, session, "串口接收超时：" + error.Message);
            }
            catch (Exception error)
            {
                string message = error.Message;
                // Disconnecting needs _operationLock, so it is handed to the thread pool instead
                // of making the receive callback wait for it.
                ThreadPool.QueueUserWorkItem(_ => DisconnectFailedPort(port, session, message));
            }
        }

        /// <summary>
        /// Does nothing if the port was already closed or reopened. Otherwise it emits a receive
        /// error tagged with the session and closes the port as ioError.
        /// </summary>
        internal void DisconnectFailedPort(ISerialConnection port, long session, string message)
        {
            lock (_operationLock)
            {
                lock (_portLock)
                {
                    if (!ReferenceEquals(port, _port) || session != _session) return;
                    Emit(new Dictionary<string, object> { { "type", "error" }, { "session", session }, { "message", "串口接收失败：" + message } });
                }
                try { ClosePort("ioError"); }
                catch (Exception error) { EmitError("释放串口失败：" + error.Message); }
            }
        }

        /// <summary>
        /// Reports the hardware error without closing the port. It then treats the error as a
        /// possible device change, so the inventory refresh can close the port if it has
        /// disappeared.
        /// </summary>
        private void PortErrorReceived(ISerialConnection port, string error)
        {
            lock (_portLock)
            {
                if (!ReferenceEquals(port, _port)) return;
                Emit(new Dictionary<string, object> { { "type", "error" }, { "session", _session }, { "message", "串口硬件错误：" + error } });
            }
            DiscoveryChanged();
        }

        /// <summary>
        /// Emits only while the same port and session are still current.
        /// </summary>
        private void EmitPortError(ISerialConnection port, long session, string message)
        {
            lock (_portLock)
            {
                if (!ReferenceEquals(port, _port) || session != _session) return;
                Emit(new Dictionary<string, object> { { "type", "error" }, { "session", session }, { "message", message } });
            }
        }

        /// <summary>
        /// open reflects the connection's live IsOpen, not merely whether a port object is held.
        /// </summary>
        private Dictionary<string, object> ConnectionState()
        {
            lock (_portLock)
            {
                return new Dictionary<string, object>
                {
                    { "open", _port != null && _port.IsOpen }, { "port", _port == null ? String.Empty : _port.PortName }, { "session", _session }
                };
            }
        }

        /// <summary>
        /// Callers hold _portLock, so the session written here matches the state change being
        /// reported.
        /// </summary>
        private void EmitState(bool open, string port, string reason)
        {
            Emit(new Dictionary<string, object>
            {
                { "type", "state" }, { "open", open }, { "port", port ?? String.Empty }, { "session", _session }, { "reason", reason }
            });
        }

        private void EmitError(string message)
        {
            Emit(new Dictionary<string, object> { { "type", "error" }, { "message", message } });
        }

        /// <summary>
        /// Result entries are copied after the base fields, so a result key named type, id or
        /// success would replace them.
        /// </summary>
        private void Respond(string id, IDictionary<string, object> result)
        {
            var payload = new Dictionary<string, object> { { "type", "response" }, { "id", id ?? String.Empty }, { "success", true } };
            foreach (var item in result) payload[item.Key] = item.Value;
            Emit(payload);
        }

        private void RespondError(string id, string message, bool includeState)
        {
            var payload = includeState ? ConnectionState() : new Dictionary<string, object>();
            payload["type"] = "response";
            payload["id"] = id ?? String.Empty;
            payload["success"] = false;
            payload["error"] = message ?? "未知错误";
            Emit(payload);
        }

        /// <summary>
        /// _outputLock keeps lines from the timer, thread pool and command threads from
        /// interleaving. After disposal nothing is written, so the shutdown state from Dispose is
        /// dropped. A flush after each line hands every message to the reader immediately.
        /// </summary>
        private void Emit(object payload)
        {
            lock (_outputLock)
            {
                if (_disposed) return;
                if (_output != null)
                {
                    _output(payload);
                }
                else
                {
                    string json = new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 }.Serialize(payload);
                    Console.Out.WriteLine(json);
                    Console.Out.Flush();
                }
            }
        }

        /// <summary>
        /// A missing key or null value yields the fallback. Numbers and booleans are converted to
        /// their invariant-culture text.
        /// </summary>
        private static string GetString(IDictionary<string, object> source, string key, string fallback)
        {
            object value;
            if (!source.TryGetValue(key, out value) || value == null) return fallback;
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The invariant text form is parsed, so both the string "115200" and the number 115200
        /// work. Fractions or out-of-range values yield the fallback.
        /// </summary>
        private static int GetInt(IDictionary<string, object> source, string key, int fallback)
        {
            object value;
            int parsed;
            if (!source.TryGetValue(key, out value) || value == null || !Int32.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out parsed)) return fallback;
            return parsed;
        }

        /// <summary>
        /// The flag is set first so that Emit and inventory refreshes stop. Then the timer and
        /// discovery are released, and the port is closed under _operationLock with errors ignored.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            if (_monitor != null) { _monitor.Dispose(); _monitor = null; }
            _discovery.Changed -= DiscoveryChanged;
            try { _discovery.Dispose(); } catch { }
            lock (_operationLock) { try { ClosePort("shutdown"); } catch { } }
        }
    }

    /// <summary>
    /// Holds one port's discovery details. ToProtocol always includes port and name, with name
    /// falling back to port when blank. The other fields appear only when non-empty.
    /// </summary>
    internal sealed class SerialPortInfo
    {
        public string Port;
        public string Name;
        public string Vid;
        public string Pid;
        public string SerialNumber;
        public string InstanceId;
        public string Identity;

        public Dictionary<string, object> ToProtocol()
        {
            var result = new Dictionary<string, object> { { "port", Port }, { "name", String.IsNullOrWhiteSpace(Name) ? Port : Name } };
            Add(result, "vid", Vid);
            Add(result, "pid", Pid);
            Add(result, "serialNumber", SerialNumber);
            Add(result, "instanceId", InstanceId);
            Add(result, "identity", Identity);
            return result;
        }

        private static void Add(Dictionary<string, object> target, string key, string value)
        {
            if (!String.IsNullOrEmpty(value)) target[key] = value;
        }
    }
}
