/*
 * Checks the pure rules of port discovery: reading USB vendor and product IDs out of a device
 * instance ID, deciding when a USB serial number counts as a stable identity, and shaping a port
 * record for the protocol.
 */
using System;
using Xunit;

namespace LorsaTro.SerialHelper.Tests
{
    public class PortRulesTests
    {
        /// <summary>
        /// Lower-case hex is accepted and upper-cased, while a five-digit group such as VID_12345
        /// leaves both IDs null.
        /// </summary>
        [Theory]
        [InlineData("USB\\vid_1a86&pid_7523\\5&2C1B3F4&0&2", "1A86", "7523")]
        [InlineData("USB\\VID_12345&PID_56789\\X", null, null)]
        public void FillUsbIdentifiersReadsFourHexDigitsOnly(string instanceId, string vid, string pid)
        {
            var info = new SerialPortInfo();
            WindowsPortDiscovery.FillUsbIdentifiers(info, instanceId);
            Assert.Equal(vid, info.Vid);
            Assert.Equal(pid, info.Pid);
        }

        /// <summary>
        /// An identity is expected only when the ID is unique, the original enumerator is USB, the
        /// parent's VID and PID match the port's, and the serial has no '&amp;', so a suffix like
        /// 5&amp;2C1B3F4&amp;0&amp;2 is refused; an interface appends :MI_01 and the serial is
        /// upper-cased from ab12 to AB12.
        /// </summary>
        [Theory]
        [InlineData("USB\\VID_1234&PID_5678&MI_01\\6&1", "USB\\VID_1234&PID_5678\\ab12", true, "01", "USB:1234:5678:AB12:MI_01")]
        [InlineData("USB\\VID_1234&PID_5678\\AB12", "USB\\VID_1234&PID_5678\\AB12", true, null, "USB:1234:5678:AB12")]
        [InlineData("USB\\VID_1234&PID_5678\\AB12", "USB\\VID_1234&PID_5678\\AB12", false, null, null)]
        [InlineData("FTDIBUS\\VID_1234+PID_5678+AB12\\0000", "USB\\VID_1234&PID_5678\\AB12", true, null, null)]
        [InlineData("USB\\VID_1234&PID_5678\\5&2C1B3F4&0&2", "USB\\VID_1234&PID_5678\\5&2C1B3F4&0&2", true, null, null)]
        [InlineData("USB\\VID_1234&PID_5678\\AB12", "USB\\VID_1234&PID_9999\\AB12", true, null, null)]
        public void ApplyReliableUsbIdentityTrustsOnlyAUniqueUsbSerial(string original, string usbId, bool unique, string usbInterface, string identity)
        {
            var info = new SerialPortInfo { Vid = "1234", Pid = "5678" };
            WindowsPortDiscovery.ApplyReliableUsbIdentity(info, original, usbId, unique, usbInterface);
            Assert.Equal(identity, info.Identity);
            Assert.Equal(identity == null ? null : "AB12", info.SerialNumber);
        }

        [Fact]
        public void ToProtocolLeavesOutEmptyFieldsAndNamesThePort()
        {
            // A whitespace name falls back to the port and empty fields are dropped, while the
            // remaining keys keep a fixed order.
            var bare = new SerialPortInfo { Port = "COM3", Name = " ", Vid = String.Empty }.ToProtocol();
            Assert.Equal(new[] { "port", "name" }, bare.Keys);
            Assert.Equal("COM3", bare["name"]);
            var full = new SerialPortInfo { Port = "COM3", Name = "n", Vid = "1", Pid = "2", SerialNumber = "3", InstanceId = "4", Identity = "5" }.ToProtocol();
            Assert.Equal(new[] { "port", "name", "vid", "pid", "serialNumber", "instanceId", "identity" }, full.Keys);
        }
    }
}
