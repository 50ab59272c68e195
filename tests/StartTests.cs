/*
 * Starts the built helper as a real process, directly on Windows and through mono elsewhere, sends
 * a shutdown request and closes standard input, then reads standard output to its end and checks
 * the ready line, the stopped response and a zero exit code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Web.Script.Serialization;
using Xunit;

namespace LorsaTro.SerialHelper.Tests
{
    public class StartTests
    {
        [Fact]
        public void TheBuiltProgramSaysReadyThenStopsOnShutdown()
        {
            string program = typeof(ProtocolHost).Assembly.Location;
            bool windows = Path.DirectorySeparatorChar == '\\';
            var start = new ProcessStartInfo(windows ? program : "mono", windows ? String.Empty : "\"" + program + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (var process = Process.Start(start))
            {
                process.StandardInput.WriteLine("{\"id\":\"9\",\"cmd\":\"shutdown\"}");
                process.StandardInput.Close();
                var lines = new List<string>();
                string line;
                while ((line = process.StandardOutput.ReadLine()) != null) lines.Add(line);
                Assert.True(process.WaitForExit(30000));

                // The ready line is compared as exact text, so field order and spacing in the
                // serialized JSON matter.
                Assert.Equal("{\"type\":\"ready\",\"version\":\"1.2.0\"}", lines[0]);
                var json = new JavaScriptSerializer();
                Assert.Contains(lines, value =>
                {
                    var payload = json.Deserialize<Dictionary<string, object>>(value);
                    // Every output line is parsed as JSON, and the test passes if any one is a
                    // response with id 9 and stopped true.
                    return (string)payload["type"] == "response" && (string)payload["id"] == "9" && Equals(payload["stopped"], true);
                });
                Assert.Equal(0, process.ExitCode);
            }
        }
    }
}
