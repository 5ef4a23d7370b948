using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace SerialBridgeSniffer.Tests
{
    /// <summary>
    /// The stand-in devices of stubs/serial-ports.sh in a temp folder: the program gets portA and
    /// portB, and the test plays the device on devA and the host on hostB.
    /// </summary>
    public sealed class PtyPorts : IDisposable
    {
        private readonly Process _socat;

        public string Dir { get; } = Directory.CreateTempSubdirectory("sbs-pty-").FullName;
        public string PortA => Path.Combine(Dir, "portA");
        public string PortB => Path.Combine(Dir, "portB");
        public SerialPort Device { get; }
        public SerialPort Host { get; }

        public PtyPorts()
        {
            var script = Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/serial-ports.sh");
            _socat = Process.Start(new ProcessStartInfo("bash", new[] { script, Dir }) { RedirectStandardOutput = true });
            // The script prints its two lines once all four links exist.
            Assert.NotNull(_socat.StandardOutput.ReadLine());
            Assert.NotNull(_socat.StandardOutput.ReadLine());
            Device = Open("devA");
            Host = Open("hostB");
        }

        private SerialPort Open(string name)
        {
            var port = new SerialPort(Path.Combine(Dir, name)) { ReadTimeout = 3000 };
            port.Open();
            return port;
        }

        /// <summary>
        /// Reads exactly count bytes as text; throws TimeoutException when they do not come.
        /// </summary>
        public static string Read(SerialPort port, int count)
        {
            var buffer = new byte[count];
            for (var got = 0; got < count;)
                got += port.Read(buffer, got, count - got);
            return Encoding.ASCII.GetString(buffer);
        }

        /// <summary>
        /// A view model on these ports, started, with its log in the temp folder.
        /// </summary>
        public async Task<MainViewModel> StartBridge(Action<MainViewModel> setup = null)
        {
            var vm = new MainViewModel { PortA = PortA, PortB = PortB, LogPath = Path.Combine(Dir, "bridge.log") };
            setup?.Invoke(vm);
            vm.StartCommand.Execute(null);
            await Until(() => vm.Entries.Any(e => e.Hex.EndsWith("Pump tasks started.")));
            return vm;
        }

        /// <summary>
        /// The device sends "AT\r", the host answers "OK\r\n"; each arrives at the other end, and
        /// the answer's RX row shows.
        /// </summary>
        public async Task Exchange(MainViewModel vm)
        {
            var answers = vm.Entries.Count(e => e.Direction == "RX");
            Device.Write("AT\r");
            Assert.Equal("AT\r", Read(Host, 3));
            Host.Write("OK\r\n");
            Assert.Equal("OK\r\n", Read(Device, 4));
            await Until(() => vm.Entries.Count(e => e.Direction == "RX") > answers);
        }

        public static async Task Stop(MainViewModel vm)
        {
            vm.StopCommand.Execute(null);
            await Until(() => vm.StatusText == "Stopped");
        }

        /// <summary>
        /// Lets the dispatcher run the view model's timers until the condition holds.
        /// </summary>
        public static async Task Until(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < 5000, "timed out waiting");
                await Task.Delay(20);
            }
        }

        public string ReadLog()
        {
            // The program's writer keeps the file open while it runs.
            using var stream = new FileStream(Path.Combine(Dir, "bridge.log"), FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite);
            return new StreamReader(stream).ReadToEnd();
        }

        public void Dispose()
        {
            Device.Dispose();
            Host.Dispose();
            _socat.Kill(entireProcessTree: true);
            _socat.WaitForExit();
            Directory.Delete(Dir, true);
        }
    }
}
