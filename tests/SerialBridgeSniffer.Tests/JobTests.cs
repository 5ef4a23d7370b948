/*
 * Exercises the main view model end to end under the headless Avalonia platform. Each test builds
 * a MainViewModel, sets ports and options, and drives it through its commands. Most tests take
 * serial links from PtyPorts: StartBridge starts the bridge, Exchange passes a request and its
 * answer across it, and Stop waits for the "Stopped" status. Assertions then read the Entries
 * rows, the status and flags, the log file or the raw capture files. The view model's timers run
 * on the dispatcher, so tests poll with Until instead of waiting a fixed time. Every test that
 * opens ports stops the bridge before the using block disposes them.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Xunit;
using static SerialBridgeSniffer.Tests.PtyPorts;

namespace SerialBridgeSniffer.Tests
{
    /// <summary>
    /// One test a job, driven through the view model's commands and properties as the window's
    /// bindings drive them, with real bytes through the socat stand-in ports.
    /// </summary>
    public class JobTests
    {
        [AvaloniaFact]
        public void Window_opens_with_its_view_model_bound()
        {
            // Empty port names are expected to leave Start disabled, so the button found below
            // starts out off.
            var vm = new MainViewModel { PortA = "", PortB = "" };
            var window = new MainWindow { DataContext = vm };
            // Showing the window builds its visual tree, so the Start button can then be found
            // among its descendants.
            window.Show();
            // Single throws unless exactly one button has the content "Start", so this also checks
            // that the button exists once.
            var start = window.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, "Start"));
            Assert.False(start.IsEnabled);

            vm.PortA = "/dev/ttyS8";
            vm.PortB = "/dev/ttyS9";
            // RunJobs processes the queued binding updates, so IsEnabled reflects the new port
            // names before the assertion.
            Dispatcher.UIThread.RunJobs();
            Assert.True(start.IsEnabled);
        }

        [AvaloniaFact]
        public void Refresh_lists_the_ports_and_keeps_chosen_ones()
        {
            // The chosen names need not exist; the test checks that a refresh keeps them even when
            // they are missing from the listed ports.
            var vm = new MainViewModel { PortA = "/dev/chosenA", PortB = "/dev/chosenB" };
            vm.RefreshPortsCommand.Execute(null);
            // The expected list is the system's port names in OrderBy's default string order.
            Assert.Equal(SerialPort.GetPortNames().OrderBy(p => p), vm.AvailablePorts);
            Assert.Equal("/dev/chosenA", vm.PortA);
            Assert.Equal("/dev/chosenB", vm.PortB);
        }

        [AvaloniaFact]
        public async Task Start_relays_bytes_both_ways()
        {
            using var ports = new PtyPorts();
            var vm = await ports.StartBridge();
            // The status names both ports in A then B order.
            Assert.Equal($"Running: {ports.PortA} <-> {ports.PortB}", vm.StatusText);
            await ports.Exchange(vm);
            await Stop(vm);
        }

        [AvaloniaFact]
        public async Task Traffic_shows_as_TX_and_RX_rows()
        {
            using var ports = new PtyPorts();
            var vm = await ports.StartBridge();
            await ports.Exchange(vm);

            // One Exchange yields exactly one TX and one RX row. The device's "AT\r" is TX: 3
            // bytes, hex 41 54 0D, with the carriage return shown as a dot in the ASCII column.
            var tx = vm.Entries.Single(e => e.Direction == "TX");
            Assert.Equal((3, "41 54 0D", "AT."), (tx.Length, tx.Hex, tx.Ascii));
            var rx = vm.Entries.Single(e => e.Direction == "RX");
            // The host's answer "OK\r\n" is 4 bytes, and both control characters show as dots.
            Assert.Equal((4, "4F 4B 0D 0A", "OK.."), (rx.Length, rx.Hex, rx.Ascii));
            // SYS rows carry the bridge's own messages, such as the one StartBridge waits for.
            Assert.Contains(vm.Entries, e => e.Direction == "SYS");
            await Stop(vm);
        }

        [AvaloniaFact]
        public async Task File_log_holds_the_session()
        {
            using var ports = new PtyPorts();
            var vm = await ports.StartBridge();
            await ports.Exchange(vm);
            await Stop(vm);
            // The file can lag behind the view, so the test waits for the stop line before it
            // reads the whole log.
            await Until(() => ports.ReadLog().Contains("STOP UI complete"));

            var log = ports.ReadLog();
            // Each data line has a millisecond timestamp with its offset, the direction, the
            // length in parentheses, the hex, two spaces, then the ASCII between bars, for example
            // "TX (3) 41 54 0D  |AT.|".
            Assert.Contains($"SYS START UI requested: {ports.PortA} <-> {ports.PortB}", log);
            foreach (var row in vm.Entries.Where(e => e.Direction != "SYS"))
                Assert.Contains($"{row.Time:yyyy-MM-dd HH:mm:ss.fff zzz} {row.Direction} ({row.Length}) {row.Hex}  |{row.Ascii}|", log);
        }

        [AvaloniaFact]
        public async Task Raw_capture_holds_each_direction()
        {
            using var ports = new PtyPorts();
            // The capture folder sits inside the temp folder, so Dispose removes it with
            // everything else.
            var folder = Path.Combine(ports.Dir, "capture");
            var vm = await ports.StartBridge(v => { v.CaptureRaw = true; v.CaptureFolder = folder; });
            await ports.Exchange(vm);
            await Stop(vm);

            // Each capture file holds exactly the raw bytes of one direction, with no framing:
            // AtoB has the device's bytes and BtoA has the host's.
            Assert.Equal("AT\r"u8.ToArray(), File.ReadAllBytes(Path.Combine(folder, "AtoB.bin")));
            Assert.Equal("OK\r\n"u8.ToArray(), File.ReadAllBytes(Path.Combine(folder, "BtoA.bin")));
        }

        [AvaloniaFact]
        public async Task Stop_closes_the_ports_and_flushes_the_last_block()
        {
            using var ports = new PtyPorts();
            var vm = await ports.StartBridge();
            // No timer can tick between the bytes and Stop, so only Stop can close their block.
            ports.Device.Write("Z");
            // Reading the byte at the host confirms it passed through before Stop is called.
            Assert.Equal("Z", Read(ports.Host, 1));
            var offUiThread = false;
            // This flag records whether any property change fires off the UI thread while Stop
            // runs.
            vm.PropertyChanged += (_, _) => offUiThread |= !Dispatcher.UIThread.CheckAccess();
            await Stop(vm);

            Assert.False(offUiThread);
            Assert.True(vm.CanStart);
            Assert.False(vm.CanStop);
            // The block that only Stop could close must still show as a TX row with hex 5A.
            await Until(() => vm.Entries.Any(e => e.Direction == "TX" && e.Hex == "5A"));
            ports.Device.Write("Y");
            ports.Host.ReadTimeout = 300;
            // After Stop, a byte from the device must no longer reach the host; the short timeout
            // makes the expected failed read end quickly.
            Assert.Throws<TimeoutException>(() => Read(ports.Host, 1));
        }

        [AvaloniaFact]
        public async Task Clear_empties_the_display_and_restarts_the_gaps()
        {
            using var ports = new PtyPorts();
            var vm = await ports.StartBridge();
            await ports.Exchange(vm);

            vm.ClearLogCommand.Execute(null);
            Assert.Empty(vm.Entries);
            ports.Device.Write("Z");
            await Until(() => vm.Entries.Any(e => e.Direction == "TX"));
            // The first row after Clear has a zero gap rather than one measured from the rows that
            // were cleared.
            Assert.Equal(0d, vm.Entries.Single().DeltaMs);
            await Stop(vm);
        }

        [AvaloniaFact]
        public async Task Pause_holds_rows_and_file_lines_until_resume()
        {
            using var ports = new PtyPorts();
            var vm = await ports.StartBridge();
            vm.PauseDisplay = true;
            // The count is taken after pausing, so any row added while paused would change it.
            var shown = vm.Entries.Count;
            ports.Device.Write("P");
            Assert.Equal("P", Read(ports.Host, 1));
            // The reply switches direction while paused: the TX block is held, not lost.
            ports.Host.Write("Q");
            Assert.Equal("Q", Read(ports.Device, 1));
            // 300 ms lets the flush timers tick; an unchanged count and a log without the TX line
            // show that both are held.
            await Task.Delay(300);
            Assert.Equal(shown, vm.Entries.Count);
            Assert.DoesNotContain(" TX (1) 50", ports.ReadLog());

            vm.PauseDisplay = false;
            // Resuming releases the held rows in both directions, and the log line follows.
            await Until(() => vm.Entries.Any(e => e.Direction == "RX" && e.Hex == "51"));
            Assert.Contains(vm.Entries, e => e.Direction == "TX" && e.Hex == "50");
            await Until(() => ports.ReadLog().Contains(" RX (1) 51"));
            await Stop(vm);
        }

        [AvaloniaFact]
        public async Task Auto_scroll_keeps_the_newest_row_in_view()
        {
            using var ports = new PtyPorts();
            // AutoScroll starts off so that rows pile up past the visible area, and LogToFile is
            // off because no log path is given.
            var vm = new MainViewModel { PortA = ports.PortA, PortB = ports.PortB, LogToFile = false, AutoScroll = false };
            var window = new MainWindow { DataContext = vm };
            window.Show();
            var list = window.FindControl<ListBox>("EntriesList");

            vm.StartCommand.Execute(null);
            // Each exchange adds a TX and an RX row: with the SYS rows, more than the list shows.
            for (var i = 0; i < 3; i++) await ports.Exchange(vm);
            Dispatcher.UIThread.RunJobs();
            // ContainerFromIndex gives null for a row with no realized container, so the newest
            // row is not in view.
            Assert.Null(list.ContainerFromIndex(vm.Entries.Count - 1));

            vm.AutoScroll = true;
            await ports.Exchange(vm);
            Dispatcher.UIThread.RunJobs();
            // With AutoScroll on, the next exchange brings the newest row into view.
            Assert.NotNull(list.ContainerFromIndex(vm.Entries.Count - 1));
            await Stop(vm);
        }

        [AvaloniaFact]
        public void Profile_is_saved_and_loaded_at_start()
        {
            // The previous value is kept so it can be restored in the finally block.
            var previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            var config = Directory.CreateTempSubdirectory("sbs-profile-").FullName;
            // The profile location follows XDG_CONFIG_HOME, so both view models below read and
            // write in this fresh folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            try
            {
                var first = new MainViewModel();
                first.LoadProfileCommand.Execute(null);
                // Nothing has been saved in the fresh folder yet, so loading reports that no
                // profile was found.
                Assert.StartsWith("No profile found: ", first.StatusText);

                first.PortA = "/dev/ttyUSB3";
                first.PortB = "/dev/ttyUSB4";
                first.Baud = 115200;
                first.Parity = Parity.Even;
                first.LogToFile = false;
                first.LogPath = "/var/tmp/other.log";
                first.CaptureRaw = true;
                first.CaptureFolder = "/var/tmp/capture";
                first.SaveProfileCommand.Execute(null);
                // The profile is stored as SerialBridgeSniffer/profile.json under the config
                // folder.
                Assert.True(File.Exists(Path.Combine(config, "SerialBridgeSniffer", "profile.json")));

                var next = new MainViewModel();
                // A new view model loads the saved profile when it is built, without any command,
                // and every field set above comes back.
                Assert.StartsWith("Loaded last profile: ", next.StatusText);
                Assert.Equal(("/dev/ttyUSB3", "/dev/ttyUSB4", 115200, Parity.Even), (next.PortA, next.PortB, next.Baud, next.Parity));
                Assert.Equal((false, "/var/tmp/other.log", true, "/var/tmp/capture"), (next.LogToFile, next.LogPath, next.CaptureRaw, next.CaptureFolder));
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previous);
                // The temp folder and its profile are removed even when an assertion fails.
                Directory.Delete(config, true);
            }
        }
    }
}
