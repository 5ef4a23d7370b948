using System;
using System.IO;
using Avalonia;
using Avalonia.Headless;
using SerialBridgeSniffer.Tests;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(TestApp))]
// The tests share one app folder and real pty pairs, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SerialBridgeSniffer.Tests
{
    public static class TestApp
    {
        public static AppBuilder BuildAvaloniaApp()
        {
            // Profiles and the default capture folder land in a temp app folder, never the user's.
            var config = Path.Combine(Path.GetTempPath(), "sbs-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(config);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            return AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
        }
    }
}
