// Stand-in for the Windows serial ports and Plug and Play manager: starts the helper's own
// ProtocolHost with the folder device list and loopback ports. The folder is the first argument.
using System.IO;
using System.Text;

namespace LorsaTro.SerialHelper.StandIn
{
    internal static class StandInProgram
    {
        private static int Main(string[] args)
        {
            System.Console.InputEncoding = new UTF8Encoding(false);
            System.Console.OutputEncoding = new UTF8Encoding(false);
            string folder = Path.GetFullPath(args[0]);
            using (var host = new ProtocolHost(new FolderPortDiscovery(folder), (name, baud) => new LoopbackConnection(folder, name), null))
            {
                return host.Run();
            }
        }
    }
}
