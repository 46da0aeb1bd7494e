// Connects to the board on the port given, or on the adapter that BGCManager finds, prints each
// property change as "Name = value", asks for board info, profile 0's params, the angles and the
// realtime data, then disconnects.
using System;
using System.Threading;
using System.Threading.Tasks;
using SimpleBGCProtocol;

class Example
{
    static async Task<int> Main(string[] args)
    {
        var port = args.Length > 0 ? args[0] : null;
        if (port == null)
        {
            var manager = new BGCManager();
            manager.DiscoverBGC += (s, e) => port = e.BGCPortName;
            manager.StartToScanBGC();
            if (port == null)
            {
                Console.WriteLine("No board adapter found.");
                return 1;
            }
            Console.WriteLine("Board adapter found on " + port);
        }

        var core = new BGCCore(port, 115200, new SynchronizationContext());
        core.PropertyChanged += (s, e) =>
            Console.WriteLine(e.PropertyName + " = " + typeof(BGCCore).GetProperty(e.PropertyName).GetValue(core));
        core.MessageCreated += (s, e) => Console.WriteLine(e.Message);
        await core.ConnectAsync();
        await core.GetBoardInfo();
        await core.ReadParams(0);
        await core.GetAngles();
        await core.GetRealTimeData();
        await Task.Delay(1000);
        core.Disconnect();
        return 0;
    }
}
