/*
 * Finds COM ports on Windows and enriches them with Plug and Play details. Start subscribes to WMI
 * device change events and re-raises them as Changed, so callers re-query. GetPortNames lists and
 * sorts port names. GetPortDetails matches those names to Win32_PnPEntity rows by their "(COMn)"
 * suffix, copies the display name and instance ID, pulls VID and PID from the ID, then walks the
 * device tree through cfgmgr32 looking for a USB ancestor whose serial number yields a stable
 * identity. Dispose stops and releases the watcher.
 */
using System;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace LorsaTro.SerialHelper
{
    internal sealed class WindowsPortDiscovery : IPortDiscovery
    {
        /// <summary>
        /// Null until Start runs and again after Dispose.
        /// </summary>
        private ManagementEventWatcher _watcher;

        [DllImport("cfgmgr32.dll", EntryPoint = "CM_Locate_DevNodeW", CharSet = CharSet.Unicode)]
        private static extern uint CM_Locate_DevNode(out uint node, string deviceId, uint flags);

        [DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_Device_IDW", CharSet = CharSet.Unicode)]
        private static extern uint CM_Get_Device_ID(uint node, StringBuilder buffer, int length, uint flags);

        [DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_Parent")]
        private static extern uint CM_Get_Parent(out uint parent, uint node, uint flags);

        [DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_DevNode_Registry_PropertyW", CharSet = CharSet.Unicode)]
        private static extern uint CM_Get_DevNode_Registry_Property(uint node, uint property, out uint type, out uint value, ref uint length, uint flags);

        public event Action Changed;

        public void Start()
        {
            // Only events with type 2 or 3 are selected. Changed carries no detail, so listeners
            // must call GetPortNames again.
            _watcher = new ManagementEventWatcher(new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 2 OR EventType = 3"));
            _watcher.EventArrived += DeviceChanged;
            _watcher.Start();
        }

        private void DeviceChanged(object sender, EventArrivedEventArgs args)
        {
            // Runs on whatever thread the watcher uses to deliver events, not the caller's.
            Changed?.Invoke();
        }

        public string[] GetPortNames()
        {
            // Keeps only names of the form COM plus digits, upper-cases them and drops duplicates.
            // It sorts by number, so COM2 comes before COM10, which plain string order would
            // reverse.
            return SerialPort.GetPortNames()
                .Where(value => Regex.IsMatch(value, "^COM\\d+$", RegexOptions.IgnoreCase))
                .Select(value => value.ToUpperInvariant())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(value => GetPortNumber(value))
                .ThenBy(value => value, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        private static int GetPortNumber(string value)
        {
            int number;
            // Only names matching ^COM\d+$ arrive here, so Substring(3) is the digit run. A run
            // too large for int fails to parse and sorts last at int.MaxValue, where ties break by
            // name.
            return int.TryParse(value.Substring(3), out number) ? number : int.MaxValue;
        }

        public SerialPortInfo[] GetPortDetails(string[] names)
        {
            // Each requested name starts with a placeholder whose Name is the port name itself, so
            // ports absent from WMI or skipped below are still returned. Names differing only in
            // case count as duplicates and make ToDictionary throw.
            var ports = names.ToDictionary(name => name, name => new SerialPortInfo { Port = name, Name = name }, StringComparer.OrdinalIgnoreCase);
            if (ports.Count == 0)
                return new SerialPortInfo[0];

            using (var searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT Name, PNPDeviceID, ConfigManagerErrorCode FROM Win32_PnPEntity WHERE Name LIKE '%(COM%'"))
            {
                searcher.Options.Timeout = TimeSpan.FromSeconds(3);
                using (var objects = searcher.Get())
                    foreach (ManagementObject item in objects)
                        using (item)
                        {
                            var name = Convert.ToString(item["Name"], CultureInfo.InvariantCulture);
                            // The port comes from a trailing parenthesised token, e.g. "USB Serial
                            // Device (COM3)" gives COM3. Rows whose port was not requested are
                            // ignored.
                            var match = Regex.Match(name ?? string.Empty, "\\((COM\\d+)\\)\\s*$", RegexOptions.IgnoreCase);
                            SerialPortInfo info;
                            if (!match.Success || !ports.TryGetValue(match.Groups[1].Value, out info))
                                continue;

                            var errorCode = item["ConfigManagerErrorCode"];
                            // A device with a nonzero configuration manager error code is skipped,
                            // and its placeholder stays as built.
                            if (errorCode != null && Convert.ToInt32(errorCode, CultureInfo.InvariantCulture) != 0)
                                continue;

                            info.Name = name;
                            info.InstanceId = Convert.ToString(item["PNPDeviceID"], CultureInfo.InvariantCulture);
                            FillUsbIdentifiers(info, info.InstanceId);
                            FillReliableIdentity(info);
                        }
            }

            // Results follow the order of names, not the order WMI returned rows.
            return names.Select(name => ports[name]).ToArray();
        }

        internal static void FillUsbIdentifiers(SerialPortInfo info, string instanceId)
        {
            // Exactly four hex digits must follow, ending at a non-hex character or the end of the
            // string. For example, "USB\VID_1234&PID_ABCD\X9" yields Vid 1234 and Pid ABCD. A
            // field stays unchanged when no match is found.
            var vid = Regex.Match(instanceId ?? string.Empty, "VID_([0-9A-F]{4})(?:[^0-9A-F]|$)", RegexOptions.IgnoreCase);
            var pid = Regex.Match(instanceId ?? string.Empty, "PID_([0-9A-F]{4})(?:[^0-9A-F]|$)", RegexOptions.IgnoreCase);
            if (vid.Success) info.Vid = vid.Groups[1].Value.ToUpperInvariant();
            if (pid.Success) info.Pid = pid.Groups[1].Value.ToUpperInvariant();
        }

        private static void FillReliableIdentity(SerialPortInfo info)
        {
            uint node;
            // With no instance ID, or no device node for it, Identity stays unset.
            if (string.IsNullOrEmpty(info.InstanceId) || CM_Locate_DevNode(out node, info.InstanceId, 0) != 0)
                return;

            const uint capabilitiesProperty = 16;
            const uint serialNumberUniqueMask = 0x0010;
            var original = info.InstanceId;
            string usbInterface = null;
            // Walks upward from the port's own node for at most eight levels. Any cfgmgr32 failure
            // ends the walk without an identity.
            for (var depth = 0; depth < 8; depth++)
            {
                var instanceId = new StringBuilder(512);
                if (CM_Get_Device_ID(node, instanceId, instanceId.Capacity, 0) != 0)
                    return;
                var deviceId = instanceId.ToString();
                if (deviceId.StartsWith("USB\\", StringComparison.OrdinalIgnoreCase))
                {
                    var candidate = new SerialPortInfo();
                    FillUsbIdentifiers(candidate, deviceId);
                    // A USB node whose VID or PID differs from the port's ends the search, so the
                    // identity is never taken from a device with other IDs.
                    if (candidate.Vid != info.Vid || candidate.Pid != info.Pid)
                        return;

                    var interfaceMatch = Regex.Match(deviceId, "&MI_([0-9A-F]{2})(?:[&\\\\]|$)", RegexOptions.IgnoreCase);
                    // Only the closest interface number is kept; e.g. an ID containing "&MI_01\"
                    // gives "01".
                    if (interfaceMatch.Success && usbInterface == null)
                        usbInterface = interfaceMatch.Groups[1].Value.ToUpperInvariant();

                    uint valueType;
                    uint uniqueFlags = 0;
                    uint uniqueLength = sizeof(uint);
                    // The serial counts as unique only when the capabilities property reads back
                    // with value type 4 and the unique-serial bit set. Otherwise
                    // ApplyReliableUsbIdentity changes nothing and the walk continues to the
                    // parent.
                    var unique = CM_Get_DevNode_Registry_Property(node, capabilitiesProperty, out valueType, out uniqueFlags, ref uniqueLength, 0) == 0
                        && valueType == 4
                        && (uniqueFlags & serialNumberUniqueMask) != 0;
                    ApplyReliableUsbIdentity(info, original, deviceId, unique, usbInterface);
                    // Stops at the first node that sets an identity. Interface nodes whose last ID
                    // segment contains '&' fail the pattern in ApplyReliableUsbIdentity, so the
                    // walk passes on to their parent.
                    if (info.Identity != null)
                        return;
                }

                uint parent;
                if (CM_Get_Parent(out parent, node, 0) != 0)
                    return;
                node = parent;
            }
        }

        internal static void ApplyReliableUsbIdentity(SerialPortInfo info, string original, string usbId, bool unique, string usbInterface)
        {
            // The port's own instance ID must also be USB-enumerated, not just one of its
            // ancestors.
            if (!unique || !original.StartsWith("USB\\", StringComparison.OrdinalIgnoreCase))
                return;

            // Expects USB\VID_xxxx&PID_yyyy\serial with an optional &-suffix after the PID. The
            // last segment must contain no '&' or backslash.
            var match = Regex.Match(usbId, "^USB\\\\VID_([0-9A-F]{4})&PID_([0-9A-F]{4})(?:&[^\\\\]*)?\\\\([^\\\\&]+)$", RegexOptions.IgnoreCase);
            if (!match.Success || string.IsNullOrWhiteSpace(match.Groups[3].Value))
                return;

            if (!string.Equals(info.Vid, match.Groups[1].Value, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(info.Pid, match.Groups[2].Value, StringComparison.OrdinalIgnoreCase))
                return;

            var serial = match.Groups[3].Value.ToUpperInvariant();
            info.SerialNumber = serial;
            // Example: usbId "USB\VID_1234&PID_ABCD\x9" with interface "01" gives SerialNumber
            // "X9" and Identity "USB:1234:ABCD:X9:MI_01".
            info.Identity = "USB:" + match.Groups[1].Value.ToUpperInvariant() + ":" + match.Groups[2].Value.ToUpperInvariant() + ":" + serial + (usbInterface == null ? string.Empty : ":MI_" + usbInterface);
        }

        public void Dispose()
        {
            if (_watcher == null)
                return;

            _watcher.EventArrived -= DeviceChanged;
            // WMI errors from Stop are ignored, and the finally block still releases the watcher.
            // Setting it to null makes a second Dispose do nothing.
            try { _watcher.Stop(); }
            catch (ManagementException) { }
            finally
            {
                _watcher.Dispose();
                _watcher = null;
            }
        }
    }
}
