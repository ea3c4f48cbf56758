/*
 * Lists the editor's tools; declaration order fixes each member's underlying integer, so Auswahl
 * is zero by default.
 */
namespace DraveRa.App.Modelle;

/// <summary>Welches Werkzeug der Editor gerade benutzt.</summary>
public enum Werkzeug
{
    Auswahl,
    Text,
    Notiz,
    Unterschrift,
    Leuchtstift,
    Unterstreichen,
    Kasten,
    Pfeil,
    Schwaerzen,
    Formular,
    Durchstreichen,
    Freihand,
    Ellipse,
    Linie,
    Bild,
    Stempel,
    TextAendern,
    Zuschneiden,
    Feld,
    Claude,
}
