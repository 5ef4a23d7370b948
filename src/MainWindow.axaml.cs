using Avalonia.Controls;

namespace SerialBridgeSniffer;

public sealed partial class MainWindow : Window
{
	public MainWindow()
	{
		// Loads the XAML, whose compiled bindings expect a MainViewModel DataContext.
		InitializeComponent();
	}
}
