/*
 * Drives the protocol host through a test harness with fake discovery and fake serial connections,
 * sending one JSON request line at a time and inspecting the events and responses it writes out.
 * The tests cover startup and shutdown, port listing with and without device details, change
 * monitoring, opening and closing with session numbers, text and hex sending, received data, and
 * how hardware, read and write failures close or keep the port. Some outcomes are not yet in place
 * when the triggering call returns, so those assertions wait with Harness.WaitFor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace LorsaTro.SerialHelper.Tests
{
    public class ProtocolHostTests
    {
        [Fact]
        public void RunSaysReadyReportsMissingNotificationsOnceAndStopsOnShutdown()
        {
            // Console.In is swapped for scripted input and restored in finally, so later tests
            // read the real stream even if Run throws.
            TextReader input = Console.In;
            using (var harness = new Harness())
            {
                harness.Discovery.StartError = new NotImplementedException("no WMI");
                // The blank first line must produce no response, and the listPorts after shutdown
                // must never be answered, which is why exactly one response is expected.
                Console.SetIn(new StringReader("\n{\"id\":\"1\",\"cmd\":\"shutdown\"}\n{\"id\":\"2\",\"cmd\":\"listPorts\"}\n"));
                try
                {
                    Assert.Equal(0, harness.Host.Run());
                }
                finally
                {
                    Console.SetIn(input);
                }
                Assert.Equal("ready", harness.Output[0]["type"]);
                Assert.Equal("1.2.0", harness.Output[0]["version"]);
                // StartError makes device notifications fail, and the host is expected to report
                // that once and carry on by polling.
                Assert.Equal("设备通知不可用，使用串口轮询：no WMI", Assert.Single(harness.Events("error"))["message"]);
                Assert.Equal(true, Assert.Single(harness.Events("response"))["stopped"]);
                // Raising a change after Run has returned must not throw, since it happens inside
                // the using block.
                harness.Discovery.RaiseChanged();
            }
        }

        [Fact]
        public void ListPortsAnswersTheComNames()
        {
            using (var harness = new Harness("COM3", "COM10"))
            {
                var response = harness.Send("{\"id\":\"1\",\"cmd\":\"listPorts\"}");
                Assert.Equal("1", response["id"]);
                // Names come back in discovery order, not sorted as text, so COM10 stays after
                // COM3.
                Assert.Equal(new[] { "COM3", "COM10" }, response["ports"]);
            }
        }

        [Fact]
        public void ListPortDetailsGivesTheDetailsOrNamesWithOneError()
        {
            using (var harness = new Harness("COM3", "COM4"))
            {
                harness.Discovery.Details = new[] { new SerialPortInfo { Port = "COM3", Name = "CH340 (COM3)", Vid = "1A86", Pid = "7523", InstanceId = "USB\\VID_1A86&PID_7523\\5&1" } };
                var ports = harness.Send("{\"cmd\":\"listPortDetails\"}")["ports"] as object[];
                // COM4 has no details entry yet is still listed, so every discovered name appears.
                Assert.Equal(new[] { "COM3", "COM4" }, ports.Cast<Dictionary<string, object>>().Select(port => port["port"]));
                Assert.Equal("1A86", ((Dictionary<string, object>)ports[0])["vid"]);

                harness.Discovery.DetailsError = new InvalidOperationException("WMI down");
                harness.Discovery.Names = new[] { "COM3" };
                // With details failing, each request reads the details once: one successful call
                // plus these two failing ones gives DetailCalls of 3.
                harness.Send("{\"cmd\":\"listPortDetails\"}");
                harness.Discovery.Names = new[] { "COM3", "COM4" };
                harness.Send("{\"cmd\":\"listPortDetails\"}");
                Assert.Equal(3, harness.Discovery.DetailCalls);
                // The names change between the two failing requests, so a portsChanged event
                // carries fallback entries with only port and name, yet the failure is reported as
                // a single error.
                var fallback = harness.Events("portsChanged").Last()["ports"] as object[];
                Assert.Equal(new[] { "port", "name" }, ((Dictionary<string, object>)fallback[0]).Keys);
                Assert.Equal("读取串口设备信息失败，仅提供 COM 端口供手动选择：WMI down", Assert.Single(harness.Events("error"))["message"]);
            }
        }

        [Fact]
        public void PortsChangedOnlyWhenWhatAClientSeesDiffers()
        {
            using (var harness = new Harness("COM3"))
            {
                harness.Host.MonitorPorts();
                // The second scan finds the same list and must not raise another portsChanged, so
                // one event follows two detail reads.
                harness.ScanAfterDetailsRetry();
                Assert.Equal(2, harness.Discovery.DetailCalls);
                Assert.Single(harness.Events("portsChanged"));

                harness.Discovery.Names = new[] { "COM3", "COM4" };
                // Adding COM4 changes what a client sees, which gives the second event.
                harness.Host.MonitorPorts();
                Assert.Equal(2, harness.Events("portsChanged").Length);
            }
        }

        [Fact]
        public void OpenEmitsStateAndAnswersTheSession()
        {
            using (var harness = new Harness("COM3"))
            {
                var response = harness.Send("{\"id\":\"5\",\"cmd\":\"open\",\"port\":\"COM3\",\"baud\":115200}");
                Assert.Equal(115200, harness.LastBaud);
                Assert.True(harness.Connections[0].IsOpen);
                var states = harness.Events("state");
                // Opening from the closed state emits closed and then opened; the session reaches
                // 2 at opened and the response repeats it.
                Assert.Equal(new object[] { "closed", "opened" }, states.Select(state => state["reason"]));
                Assert.Equal(2L, states[1]["session"]);
                Assert.Equal(true, response["open"]);
                Assert.Equal("COM3", response["port"]);
                Assert.Equal(2L, response["session"]);

                // A non-numeric baud does not fail the open; the connection is expected at
                // 2000000.
                harness.Send("{\"cmd\":\"open\",\"port\":\"COM3\",\"baud\":\"fast\"}");
                Assert.Equal(2000000, harness.LastBaud);
            }
        }

        [Theory]
        [InlineData("{\"cmd\":\"open\",\"port\":\" \"}", "请选择串口。")]
        [InlineData("{\"cmd\":\"open\",\"port\":\"COM3\",\"baud\":0}", "波特率必须大于 0。")]
        public void OpenRefusesAnEmptyPortOrBaud(string request, string message)
        {
            using (var harness = new Harness("COM3"))
            {
                // Validation fails before any connection is created, and the error only has to
                // begin with the expected message.
                var response = harness.Send(request);
                Assert.Equal(false, response["success"]);
                Assert.StartsWith(message, (string)response["error"]);
                Assert.Equal(false, response["open"]);
                Assert.Empty(harness.Connections);
            }
        }

        [Fact]
        public void AFailedOpenEmitsOpenFailedAndAnswersTheState()
        {
            using (var harness = new Harness("COM3"))
            {
                // OpenError makes the fake connection throw, so the exception text becomes the
                // error and the state moves to openFailed.
                harness.OpenError = new IOException("busy");
                var response = harness.Send("{\"id\":\"6\",\"cmd\":\"open\",\"port\":\"COM3\"}");
                Assert.Equal(false, response["success"]);
                Assert.Equal("6", response["id"]);
                Assert.Equal("busy", response["error"]);
                Assert.Equal(false, response["open"]);
                Assert.Equal("openFailed", harness.Events("state").Last()["reason"]);
                // After a failed open no port is current, so sending is refused.
                Assert.Equal("串口尚未打开。", harness.Send("{\"cmd\":\"sendHex\",\"data\":\"AA\"}")["error"]);
            }
        }

        [Fact]
        public void CloseEmitsClosedAndAnswersTheState()
        {
            using (var harness = new Harness("COM3"))
            {
                var port = harness.Open("COM3");
                var response = harness.Send("{\"id\":\"7\",\"cmd\":\"close\"}");
                Assert.False(port.IsOpen);
                var state = harness.Events("state").Last();
                Assert.Equal("closed", state["reason"]);
                // Open raised the session to 2, so the closed state after it carries 3.
                Assert.Equal(3L, state["session"]);
                Assert.Equal(false, response["open"]);
                Assert.Equal(3L, response["session"]);
            }
        }

        /// <summary>
        /// Each row gives the expected bytes: é is C3A9 in UTF-8 and becomes 3F, a question mark,
        /// in ASCII; 中 is D6D0 in GBK and GB2312; crlf, cr and lf append 0D0A, 0D and 0A.
        /// </summary>
        [Theory]
        [InlineData("utf-8", "none", "é", "C3A9")]
        [InlineData("gbk", "crlf", "中", "D6D00D0A")]
        [InlineData("gb2312", "cr", "中", "D6D00D")]
        [InlineData("ascii", "lf", "é", "3F0A")]
        public void SendTextWritesTheEncodedTextAndLineEnding(string encoding, string lineEnding, string text, string hex)
        {
            using (var harness = new Harness("COM3"))
            {
                var port = harness.Open("COM3");
                var response = harness.Send("{\"cmd\":\"sendText\",\"data\":\"" + text + "\",\"encoding\":\"" + encoding + "\",\"lineEnding\":\"" + lineEnding + "\"}");
                Assert.Equal(hex, BitConverter.ToString(port.Written.ToArray()).Replace("-", String.Empty));
                // The reported byte count is half the hex length, so D6D00D0A gives 4.
                Assert.Equal(hex.Length / 2, response["bytes"]);
            }
        }

        /// <summary>
        /// Prefixed bytes like 0xAA separated by commas, and one unbroken run split into pairs, are
        /// accepted; a four-digit group beside a separate pair, a non-hex pair or blank input is
        /// refused and nothing is written.
        /// </summary>
        [Theory]
        [InlineData("0xAA,0x55", "AA55", null)]
        [InlineData("AA5501", "AA5501", null)]
        [InlineData("AA55 01", null, "HEX 数据必须由两位十六进制字节组成，例如：AA 55 01。")]
        [InlineData("ZZ", null, "无效的 HEX 字节：ZZ")]
        [InlineData(" ", null, "HEX 数据不能为空。")]
        public void SendHexWritesPairsAndRefusesMalformedHex(string data, string hex, string error)
        {
            using (var harness = new Harness("COM3"))
            {
                var port = harness.Open("COM3");
                var response = harness.Send("{\"cmd\":\"sendHex\",\"data\":\"" + data + "\"}");
                Assert.Equal(hex != null, response["success"]);
                Assert.Equal(error, response.ContainsKey("error") ? response["error"] : null);
                Assert.Equal(hex ?? String.Empty, BitConverter.ToString(port.Written.ToArray()).Replace("-", String.Empty));
            }
        }

        [Fact]
        public void ReceivedBytesBecomeDataEventsOnlyFromTheCurrentPort()
        {
            using (var harness = new Harness("COM3", "COM4"))
            {
                var first = harness.Open("COM3");
                first.Receive(0x41, 0x42);
                var data = Assert.Single(harness.Events("data"));
                // The data field holds the received bytes in Base64, so 0x41 0x42 gives QUI=,
                // while length counts the raw bytes.
                Assert.Equal("QUI=", data["data"]);
                Assert.Equal(2, data["length"]);
                Assert.Equal(2L, data["session"]);
                Assert.True(DateTimeOffset.Parse((string)data["timestamp"]) > DateTimeOffset.Now.AddMinutes(-1));

                var second = harness.Open("COM4");
                // Opening COM4 made it current with session 4, so bytes still arriving on the
                // first connection are dropped and only 0x44, RA==, is reported.
                first.Receive(0x43);
                second.Receive(0x44);
                Assert.Equal(new object[] { "QUI=", "RA==" }, harness.Events("data").Select(item => item["data"]));
                Assert.Equal(4L, harness.Events("data")[1]["session"]);

                harness.Send("{\"cmd\":\"close\"}");
                // After close no port is current, so even the last opened connection's bytes are
                // ignored.
                second.Receive(0x45);
                Assert.Equal(2, harness.Events("data").Length);
            }
        }

        [Fact]
        public void TheOpenPortClosesAsRemovedWhenItsNameGoes()
        {
            using (var harness = new Harness("COM3"))
            {
                var port = harness.Open("COM3");
                harness.Discovery.Names = new string[0];
                harness.Host.MonitorPorts();
                Assert.False(port.IsOpen);
                Assert.Equal("removed", harness.Events("state").Last()["reason"]);
            }
        }

        [Fact]
        public void TheOpenPortClosesAsRemovedWhenItsInstanceChanges()
        {
            using (var harness = new Harness("COM3"))
            {
                harness.Discovery.Details = new[] { new SerialPortInfo { Port = "COM3", InstanceId = "USB\\VID_1A86&PID_7523\\5&1" } };
                var port = harness.Open("COM3");
                // A scan that finds the same instance ID must leave the port open.
                harness.Host.MonitorPorts();
                Assert.True(port.IsOpen);

                // The name stays COM3 but the instance ID changes, which is treated as a different
                // device and closes the port as removed.
                harness.Discovery.Details = new[] { new SerialPortInfo { Port = "COM3", InstanceId = "USB\\VID_1A86&PID_7523\\5&2" } };
                harness.ScanAfterDetailsRetry();
                Assert.False(port.IsOpen);
                Assert.Equal("removed", harness.Events("state").Last()["reason"]);
            }
        }

        [Fact]
        public void AHardwareErrorIsReportedAndForcesARescan()
        {
            using (var harness = new Harness("COM3"))
            {
                var port = harness.Open("COM3");
                harness.Host.MonitorPorts();
                // MonitorPorts ran first, so the rescan forced by the hardware error shows up as a
                // second details read.
                port.RaiseError("Frame");
                var error = Assert.Single(harness.Events("error"));
                Assert.Equal("串口硬件错误：Frame", error["message"]);
                Assert.Equal(2L, error["session"]);
                // The rescan reads the details at once, before the half-second retry is due.
                Harness.WaitFor(() => harness.Discovery.DetailCalls == 2);
            }
        }

        [Fact]
        public void AFailedReadIsReportedAndClosesWithIoErrorButATimeoutDoesNotClose()
        {
            using (var harness = new Harness("COM3"))
            {
                var port = harness.Open("COM3");
                port.ReadError = new TimeoutException("slow");
                port.Receive(0x01);
                Assert.Equal("串口接收超时：slow", Assert.Single(harness.Events("error"))["message"]);
                Assert.True(port.IsOpen);

                port.ReadError = new IOException("unplugged");
                port.Receive(0x02);
                // The ioError close is not yet in place when Receive returns, so the test waits
                // for the state instead of asserting at once.
                Harness.WaitFor(() => harness.Events("state").Last()["reason"].Equals("ioError"));
                Assert.False(port.IsOpen);
                Assert.Equal("串口接收失败：unplugged", harness.Events("error").Last()["message"]);
            }
        }

        [Fact]
        public void AFailedWriteClosesWithIoErrorButATimeoutLeavesThePortOpen()
        {
            using (var harness = new Harness("COM3"))
            {
                var port = harness.Open("COM3");
                port.WriteError = new TimeoutException("write timed out");
                // A failed write answers with the bare exception message; a timeout keeps the port
                // open while an IOException closes it as ioError.
                Assert.Equal("write timed out", harness.Send("{\"cmd\":\"sendHex\",\"data\":\"AA\"}")["error"]);
                Assert.True(port.IsOpen);

                port.WriteError = new IOException("gone");
                Assert.Equal("gone", harness.Send("{\"cmd\":\"sendHex\",\"data\":\"AA\"}")["error"]);
                Assert.False(port.IsOpen);
                Assert.Equal("ioError", harness.Events("state").Last()["reason"]);
            }
        }

        [Fact]
        public void ShutdownClosesThePortAndStops()
        {
            using (var harness = new Harness("COM3"))
            {
                var port = harness.Open("COM3");
                // HandleLine returns true for shutdown, telling the caller to stop reading, and
                // closes the open port before answering stopped.
                Assert.True(harness.Host.HandleLine("{\"id\":\"8\",\"cmd\":\"shutdown\"}"));
                Assert.False(port.IsOpen);
                Assert.Equal("shutdown", harness.Events("state").Last()["reason"]);
                var response = harness.Events("response").Last();
                Assert.Equal("8", response["id"]);
                Assert.Equal(true, response["stopped"]);
            }
        }

        /// <summary>
        /// Unparseable JSON still gets a failure response with an empty id and a non-empty error,
        /// while an unknown command echoes its id and names the command; HandleLine returns false
        /// for both.
        /// </summary>
        [Theory]
        [InlineData("{not json", "", null)]
        [InlineData("{\"id\":\"9\",\"cmd\":\"reboot\"}", "9", "不支持的命令：reboot")]
        public void BadRequestsAnswerFailure(string line, string id, string error)
        {
            using (var harness = new Harness())
            {
                Assert.False(harness.Host.HandleLine(line));
                var response = Assert.Single(harness.Events("response"));
                Assert.Equal(false, response["success"]);
                Assert.Equal(id, response["id"]);
                // The exact error text is checked only when the row supplies one.
                Assert.Equal(error ?? (string)response["error"], response["error"]);
                Assert.False(String.IsNullOrEmpty((string)response["error"]));
            }
        }
    }
}
