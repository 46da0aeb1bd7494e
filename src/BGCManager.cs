/*
 * Finds the controller's serial port on Windows by joining OS port names with WMI serial-port
 * records and matching a fixed caption prefix. StartToScanBGC blocks the caller and raises
 * DiscoverBGC after storing the port name.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Threading;

namespace SimpleBGCProtocol
{
    public class BGCManager
    {
        private bool _BGCFound;
        public string CurrentBGCPortName { get; set; }

        /// <summary>
        /// The match must be seen on two scans one second apart. If either scan finds none, the
        /// method returns without raising the event.
        /// </summary>
        public void StartToScanBGC()
        {
            _BGCFound = false;
            using (var searcher = new ManagementObjectSearcher("SELECT * FROM WIN32_SerialPort"))
            {
                var scan = 1;
                while (true)
                {
                    var portNames = SerialPort.GetPortNames();
                    using var collection = searcher.Get();
                    var ports = collection.Cast<ManagementBaseObject>().ToList();
                    // The inner join on DeviceID keeps only names present both in GetPortNames and
                    // in WMI.
                    var matches =
                        portNames.Join(ports, n => n, p => p["DeviceID"].ToString(),
                            (n, p) => new {Name = n, Caption = p["Caption"].ToString()});
                    var current = matches.FirstOrDefault(p => p.Caption.StartsWith("Silicon Labs"));
                    ports.ForEach(p => p.Dispose());
                    if (current == null)
                    {
                        return;
                    }

                    // On the first pass scan is 1, so a hit only sleeps and rescans. A hit on the
                    // second pass is accepted.
                    if (scan != 1)
                    {
                        try
                        {
                            CurrentBGCPortName = current.Name;
                            // The name and flag are set before the event fires, so they stay set
                            // even if a handler throws.
                            _BGCFound = true;
                            DiscoverBGC?.Invoke(this, new DiscoverBGCEventArgs(CurrentBGCPortName));
                        }
                        catch (Exception)
                        {
                        }

                        return;
                    }

                    Thread.Sleep(1000);
                    scan++;
                }
            }
        }

        public event EventHandler<DiscoverBGCEventArgs> DiscoverBGC;
    }

    public class DiscoverBGCEventArgs
    {
        public DiscoverBGCEventArgs(string bgcPortName)
        {
            BGCPortName = bgcPortName;
        }

        public string BGCPortName { get; set; }
    }
}
