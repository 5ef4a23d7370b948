/*
 * Starts the Avalonia desktop app: Main builds it on the App class with platform detection and
 * trace logging, then runs it with the classic desktop lifetime.
 */
using System;
using Avalonia;

namespace SerialBridgeSniffer
{
    internal static class Program
    {
        [STAThread]
        public static void Main(string[] args)
            => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

        // Also used by the XAML previewer.
        public static AppBuilder BuildAvaloniaApp()
            => AppBuilder.Configure<App>()
                .UsePlatformDetect()
                .LogToTrace();
    }
}
