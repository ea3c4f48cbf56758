using System.IO.Compression;

namespace DraveRa.Kern.Inhalt;

/// Ein PDF-Objektwert (§7.3).
public abstract record Wert;
