using System.Collections.Specialized;
using Avalonia.Controls;
using Avalonia.Threading;

namespace SerialBridgeSniffer;

public sealed partial class MainWindow : Window
{
	public MainWindow()
	{
		// Loads the XAML, whose compiled bindings expect a MainViewModel DataContext.
		InitializeComponent();
		// AutoScroll lives on the view model, but only the window can scroll its list.
		EntriesList.Items.CollectionChanged += OnRowsChanged;
	}

	private void OnRowsChanged(object? sender, NotifyCollectionChangedEventArgs e)
	{
		// Only added rows move the list; with AutoScroll off it stays where the user left it.
		if (e.Action != NotifyCollectionChangedAction.Add || DataContext is not MainViewModel { AutoScroll: true })
			return;
		// Posted, so the list has taken in the new rows before it scrolls to the last one.
		Dispatcher.UIThread.Post(() => EntriesList.ScrollIntoView(EntriesList.ItemCount - 1));
	}
}
