/*
 * On a machine with no adapter attached, a scan must raise no DiscoverBGC event and must leave a
 * preset CurrentBGCPortName unchanged.
 */
using SimpleBGCProtocol;
using Xunit;

public class ManagerTests
{
    [Fact]
    public void ScanWithoutTheAdapterReturnsWithNoEvent()
    {
        var manager = new BGCManager {CurrentBGCPortName = "none"};
        var discovered = false;
        manager.DiscoverBGC += (s, e) => discovered = true;

        manager.StartToScanBGC();

        Assert.False(discovered);
        Assert.Equal("none", manager.CurrentBGCPortName);
    }
}
