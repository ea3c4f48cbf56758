/*
 * Adds a click handler that opens the about window as a modal dialog over this window.
 */
using Avalonia.Controls;

namespace DraveRa.App.Ansichten;

public partial class HauptFenster : Window
{
    /// <summary>
    /// Sender and event data are ignored, and each click creates a new about window.
    /// </summary>
    private void UeberKlick(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => UeberZeigen();
}
