/*
 * Pins each WindowsPipeCommand member to codes 0 through 6 in order, so reordering or inserting
 * members fails this test instead of silently changing wire values.
 */
namespace DalmeRia.Protocol.Tests;

public class WindowsPipeCommandTests
{
    [Fact]
    public void WireCodesStayAsWritten()
    {
        WindowsPipeCommand[] commands =
        [
            WindowsPipeCommand.Status, WindowsPipeCommand.Disconnect, WindowsPipeCommand.Connect, WindowsPipeCommand.Probe,
            WindowsPipeCommand.CancelProbe, WindowsPipeCommand.ProbeProgress, WindowsPipeCommand.MeasureTunnelLatency
        ];

        Assert.Equal([0, 1, 2, 3, 4, 5, 6], commands.Select(command => (int)command));
    }
}
