using Avalonia.Media;

namespace DraveRa.App;

/// <summary>
/// Standardschrift des Programms. Die Vorgabe wird ausdrücklich gesetzt.
/// </summary>
public static class Schriften
{
    /// <summary>
    /// Refers to the Inter collection that WithInterFont registers.
    /// </summary>
    public const string Standard = "fonts:Inter#Inter";

    public static FontManagerOptions Optionen() => new() { DefaultFamilyName = Standard };
}
