/*
 * Fills the about window with the assembly's major, minor and build number and with the text of
 * the embedded notices resource.
 */
using System;
using System.IO;
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace DraveRa.App.Ansichten;

/// <summary>
/// Über das Programm: Fassung und verwendete Open-Source-Bibliotheken (THIRD-PARTY-NOTICES).
/// </summary>
public partial class UeberFenster : Window
{
    public UeberFenster()
    {
        InitializeComponent();
        var version = typeof(UeberFenster).Assembly.GetName().Version;
        // With no version available, each null-conditional part prints empty, giving "Version ..".
        Version.Text = $"Version {version?.Major}.{version?.Minor}.{version?.Build}";
        using var stream = typeof(UeberFenster).Assembly.GetManifestResourceStream(
            "THIRD-PARTY-NOTICES.txt");
        // A missing resource leaves the licence text empty instead of failing.
        Lizenzen.Text = stream is null
            ? ""
            : new StreamReader(stream).ReadToEnd();
    }
}
