// Stand-in for the Windows serial ports and Plug and Play manager: each file in a folder is a
// COM port named like the file. Its first line is the device's display name and its second line
// the Plug and Play instance id, both optional.
using System;
using System.IO;
using System.Linq;

namespace LorsaTro.SerialHelper.StandIn
{
    internal sealed class FolderPortDiscovery : IPortDiscovery
    {
        private readonly string _folder;
        private FileSystemWatcher _watcher;

        public FolderPortDiscovery(string folder)
        {
            _folder = folder;
        }

        public event Action Changed;

        public void Start()
        {
            // A file appearing, leaving or changing stands for device arrival and removal.
            _watcher = new FileSystemWatcher(_folder);
            _watcher.Created += (sender, args) => RaiseChanged();
            _watcher.Deleted += (sender, args) => RaiseChanged();
            _watcher.Changed += (sender, args) => RaiseChanged();
            _watcher.Renamed += (sender, args) => RaiseChanged();
            _watcher.EnableRaisingEvents = true;
        }

        private void RaiseChanged()
        {
            var handler = Changed;
            if (handler != null) handler();
        }

        public string[] GetPortNames()
        {
            // Sorted, because the folder's own order may differ between two listings.
            return Directory.GetFiles(_folder).Select(Path.GetFileName).OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToArray();
        }

        public SerialPortInfo[] GetPortDetails(string[] names)
        {
            return names.Select(name =>
            {
                string path = Path.Combine(_folder, name);
                // A file removed since the listing leaves its port with the name alone.
                string[] lines = File.Exists(path) ? File.ReadAllLines(path) : new string[0];
                var info = new SerialPortInfo
                {
                    Port = name,
                    Name = lines.Length > 0 ? lines[0].Trim() : name,
                    InstanceId = lines.Length > 1 ? lines[1].Trim() : null
                };
                WindowsPortDiscovery.FillUsbIdentifiers(info, info.InstanceId);
                return info;
            }).ToArray();
        }

        public void Dispose()
        {
            if (_watcher == null) return;
            _watcher.Dispose();
            _watcher = null;
        }
    }
}
