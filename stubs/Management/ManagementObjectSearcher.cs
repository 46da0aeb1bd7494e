// Stand-in for WMI's System.Management, which exists only on Windows. The library compiles this
// file instead of the System.Management package on other systems. It holds only the members that
// BGCManager calls and answers only the serial-port query, from what udev lists under
// /dev/serial/by-id: one object per link, with DeviceID the device the link resolves to (as
// SerialPort.GetPortNames names it) and Caption the link's name less its "usb-" prefix, with
// underscores as spaces.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;

namespace System.Management
{
    public class ManagementBaseObject : Component
    {
        private readonly Dictionary<string, object> _properties;

        public ManagementBaseObject(Dictionary<string, object> properties)
        {
            _properties = properties;
        }

        public object this[string propertyName] => _properties[propertyName];
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private const string ByIdFolder = "/dev/serial/by-id";
        private readonly string _queryString;

        public ManagementObjectSearcher(string queryString)
        {
            _queryString = queryString;
        }

        public ManagementObjectCollection Get()
        {
            if (!_queryString.EndsWith("WIN32_SerialPort", StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException("Only the serial-port query is answered: " + _queryString);
            }
            if (!Directory.Exists(ByIdFolder))
            {
                return new ManagementObjectCollection(new ManagementBaseObject[0]);
            }
            return new ManagementObjectCollection(Directory.GetFiles(ByIdFolder).Select(link =>
            {
                var name = Path.GetFileName(link);
                var caption = (name.StartsWith("usb-") ? name.Substring(4) : name).Replace('_', ' ');
                return new ManagementBaseObject(new Dictionary<string, object>
                {
                    {"DeviceID", File.ResolveLinkTarget(link, true)?.FullName ?? link},
                    {"Caption", caption}
                });
            }));
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : List<ManagementBaseObject>, IDisposable
    {
        public ManagementObjectCollection(IEnumerable<ManagementBaseObject> objects) : base(objects)
        {
        }

        public void Dispose()
        {
        }
    }
}
