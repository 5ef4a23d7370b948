/*
 * Checks the rules beneath the job tests: which port pairs let Start run, what a failed open
 * leaves behind, and how traffic is grouped into rows. The last test uses a real port pair from
 * PtyPorts with MaxUiRows set to 3 to check grouping, the row cap and the gap between rows.
 */
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Headless.XUnit;
using Xunit;
using static SerialBridgeSniffer.Tests.PtyPorts;

namespace SerialBridgeSniffer.Tests
{
    /// <summary>
    /// The rules and error paths the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        [AvaloniaFact]
        public void Start_needs_two_different_ports()
        {
            var vm = new MainViewModel { PortA = "/dev/ttyUSB0", PortB = "" };
            Assert.False(vm.CanStart);
            Assert.False(vm.StartCommand.CanExecute(null));

            // These names differ only in case, and they are expected to count as the same port, so
            // Start stays off.
            vm.PortB = "/DEV/TTYUSB0";
            Assert.False(vm.CanStart);

            vm.PortB = "/dev/ttyUSB1";
            Assert.True(vm.StartCommand.CanExecute(null));
        }

        [AvaloniaFact]
        public void A_port_that_cannot_open_reports_and_allows_Start_again()
        {
            // The test never creates this path, so opening either port fails.
            var missing = Path.Combine(Path.GetTempPath(), "sbs-no-such-port");
            var vm = new MainViewModel { PortA = missing + "A", PortB = missing + "B", LogToFile = false };
            vm.StartCommand.Execute(null);

            // The failure shows as soon as Execute returns: the status reports the error, Stop
            // stays off and Start is allowed again.
            Assert.StartsWith("Error starting:", vm.StatusText);
            Assert.False(vm.CanStop);
            Assert.True(vm.CanStart);
        }

        [AvaloniaFact]
        public async Task Blocks_group_until_a_gap_or_a_switch_and_rows_are_capped()
        {
            using var ports = new PtyPorts();
            var vm = await ports.StartBridge(v => v.MaxUiRows = 3);
            // The UI thread sleeps, so no flush tick can close the block between the two chunks.
            ports.Device.Write("A");
            Thread.Sleep(10);
            ports.Device.Write("B");
            // Both chunks reach the host together as "AB".
            Assert.Equal("AB", Read(ports.Host, 2));
            ports.Host.Write("R");
            Assert.Equal("R", Read(ports.Device, 1));
            await Until(() => vm.Entries.Any(e => e.Direction == "RX"));

            // With a cap of 3, only the newest three rows remain. "A" and "B" merge into one TX
            // block, 41 42, and the reply "R" switches direction, which closes that block and
            // starts the RX block, 52.
            Assert.Equal(3, vm.Entries.Count);
            var tx = vm.Entries[1];
            var rx = vm.Entries[2];
            Assert.Equal(("TX", "41 42"), (tx.Direction, tx.Hex));
            Assert.Equal(("RX", "52"), (rx.Direction, rx.Hex));
            // Start to start: the TX block's ten milliseconds count too.
            Assert.Equal((rx.Time - tx.Time).TotalMilliseconds, rx.DeltaMs);
            await Stop(vm);
        }
    }
}
