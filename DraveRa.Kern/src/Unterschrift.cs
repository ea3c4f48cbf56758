using SkiaSharp;

namespace DraveRa.Kern;

/// <summary>
/// Unterschrift aus Strichen oder aus einem Foto. Sie wird als PNG mit durchsichtigem Grund geliefert und
/// dann wie jedes andere Bild platziert und freigegeben.
/// </summary>
public static class Unterschrift
{
	/// <summary>Rasterisiert Striche (Koordinaten in PDF-Punkten, 72 je Zoll) auf durchsichtigem Grund.</summary>
	public static SKBitmap AusStrichen(IReadOnlyList<IReadOnlyList<(double X, double Y)>> striche, double strichbreite = 320 / 100.0)
	{
		// Only strokes with at least two points set the bounds, so taps alone never count as a
		// signature.
		var linien = striche.Where(s => s.Count > 1).ToList();
		if (linien.Count == 0) throw new PdfFehler("Die Unterschrift ist leer.");
		double Min(Func<(double X, double Y), double> f) => linien.SelectMany(s => s).Min(f);
		double Max(Func<(double X, double Y), double> f) => linien.SelectMany(s => s).Max(f);
		double lx1 = Min(p => p.X), lx2 = Max(p => p.X), ly1 = Min(p => p.Y), ly2 = Max(p => p.Y);
		// The tolerance is a quarter of the larger extent plus 10; for a 200×50 signature that
		// gives 60.
		double nah = Math.Max(lx2 - lx1, ly2 - ly1) * 0.25 + 10;
		// lose Punkte weit außerhalb der Linien entfernen
		var pfade = striche.Where(s => s.Count > 1 || s.All(p => p.X > lx1 - nah && p.X < lx2 + nah && p.Y > ly1 - nah && p.Y < ly2 + nah)).ToList();
		var alle = pfade.SelectMany(s => s).ToList();
		double x1 = alle.Min(p => p.X), y1 = alle.Min(p => p.Y);
		double x2 = alle.Max(p => p.X), y2 = alle.Max(p => p.Y);
		// Hoch auflösen, damit die Strichkanten bei der Einbettung nicht treppen
		double faktor = Math.Min(4, 1600 / Math.Max(1, Math.Max(x2 - x1, y2 - y1)));
		// The margin is two stroke widths, so round caps are not cut off; the default 3.2 × 4 × 2
		// gives 25.6 px per side.
		double rand = strichbreite * faktor * 2;
		int b = Math.Max(1, (int)Math.Ceiling((x2 - x1) * faktor + rand * 2));
		int h = Math.Max(1, (int)Math.Ceiling((y2 - y1) * faktor + rand * 2));
		var bitmap = new SKBitmap(new SKImageInfo(b, h, SKColorType.Rgba8888, SKAlphaType.Unpremul));
		using var canvas = new SKCanvas(bitmap);
		canvas.Clear(SKColors.Transparent);
		using var pinsel = new SKPaint { Color = new SKColor(0x10, 0x1F, 0x4E), IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = (float)(strichbreite * faktor), StrokeCap = SKStrokeCap.Round, StrokeJoin = SKStrokeJoin.Round };
		SKPoint U((double X, double Y) p) => new((float)((p.X - x1) * faktor + rand), (float)((p.Y - y1) * faktor + rand));
		foreach (var str in pfade) {
			if (str.Count == 0) continue;
			using var pfad = new SKPath();
			pfad.MoveTo(U(str[0]));
			// A 0.1 px segment lets the round cap draw a single tap as a dot.
			if (str.Count == 1) pfad.LineTo(U(str[0]) + new SKPoint(0.1f, 0));
			// Each point is a control point, and the midpoints are the curve ends; the last point
			// is reached with a straight line below.
			for (int i = 1; i < str.Count - 1; i++) { // weich verbinden: Segmentmitten als Endpunkte
				var a = U(str[i]); var m = U(str[i + 1]);
				pfad.QuadTo(a, new SKPoint((a.X + m.X) / 2, (a.Y + m.Y) / 2));
			}
			if (str.Count > 1) pfad.LineTo(U(str[^1]));
			canvas.DrawPath(pfad, pinsel);
		}
		return bitmap;
	}

	/// <summary>
	/// Liest die Unterschrift aus einem Foto (PNG, JPEG): Dunkles wird deckend gelassen, Helles wird
	/// durchsichtig, Zwischentöne werden abgestuft, dann wird auf die Unterschrift zugeschnitten.
	/// </summary>
	public static SKBitmap AusBild(byte[] datei)
	{
		using var codec = SKCodec.Create(new MemoryStream(datei)) ?? throw new PdfFehler("Das Bild lässt sich nicht lesen. Nimm ein PNG oder JPEG.");
		// Checked before decoding, so an oversized image is never allocated.
		if ((long)codec.Info.Width * codec.Info.Height > 40_000_000) throw new PdfFehler("Das Bild ist zu gross.");
		using var roh = SKBitmap.Decode(codec) ?? throw new PdfFehler("Das Bild lässt sich nicht lesen. Nimm ein PNG oder JPEG.");
		// Auf höchstens 2000 Pixel an der längeren Seite verkleinern
		double skaliert = Math.Min(1, 2000.0 / Math.Max(roh.Width, roh.Height));
		using var bild = roh.Resize(new SKImageInfo(Math.Max(1, (int)(roh.Width * skaliert)), Math.Max(1, (int)(roh.Height * skaliert)),
			SKColorType.Rgba8888, SKAlphaType.Unpremul), new SKSamplingOptions(SKFilterMode.Linear)) ?? throw new PdfFehler("Das Bild lässt sich nicht verkleinern.");
		// Alpha = Dunkelheit: die Unterschrift ist da, wo das Foto dunkel ist
		var pixel = bild.GetPixelSpan();
		int n = bild.Width, m = bild.Height;
		int links = n, oben = m, rechts = -1, unten = -1;
		for (int y = 0; y < m; y++) for (int x = 0; x < n; x++) {
			// Uses RowBytes because rows may be padded; each pixel is 4 bytes, RGBA.
			int i = y * bild.RowBytes + x * 4;
			int a = pixel[i + 3];
			int hell = (pixel[i] * 299 + pixel[i + 1] * 587 + pixel[i + 2] * 114) / 1000;
			// Brightness of 215 or more is clear and 120 or less is opaque, linear in between;
			// brightness 167 gives 128.
			int deckung = hell >= 215 ? 0 : hell <= 120 ? 255 : (215 - hell) * 255 / 95;
			deckung = deckung * a / 255; // bereits Durchsichtiges bleibt durchsichtig
			pixel[i + 3] = (byte)deckung;
			// Faint pixels of 40 or less do not widen the crop.
			if (deckung > 40) { links = Math.Min(links, x); oben = Math.Min(oben, y); rechts = Math.Max(rechts, x); unten = Math.Max(unten, y); }
		}
		if (rechts < 0) throw new PdfFehler("Auf dem Bild ist keine Unterschrift zu erkennen (zu hell).");
		int rand = 6;
		// A 6 px margin clamped to the image; the +1 is there because right and bottom are
		// exclusive.
		var ausschnitt = new SKRectI(Math.Max(0, links - rand), Math.Max(0, oben - rand), Math.Min(n, rechts + rand + 1), Math.Min(m, unten + rand + 1));
		using var zugeschnitten = new SKBitmap(new SKImageInfo(ausschnitt.Width, ausschnitt.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul));
		if (!bild.ExtractSubset(zugeschnitten, ausschnitt)) throw new PdfFehler("Das Bild lässt sich nicht zuschneiden.");
		// The subset shares pixels with the disposed source, so an owned copy is returned.
		return zugeschnitten.Copy();
	}

	/// <summary>
	/// Speichert die Unterschrift ab und ersetzt dabei, atomar, die alte – so bleibt auch bei einem Absturz
	/// mittendrin immer eine Datei übrig.
	/// </summary>
	public static void Speichern(SKBitmap bild, string ordner)
	{
		Directory.CreateDirectory(ordner);
		using var bild2 = SKImage.FromBitmap(bild);
		using var daten = bild2.Encode(SKEncodedImageFormat.Png, 100) ?? throw new PdfFehler("Die Unterschrift liess sich nicht speichern.");
		string ziel = Path.Combine(ordner, Dateiname);
		string tmp = ziel + ".neu";
		// Write to a side file first and then replace, so the old file stays until the new one is
		// complete.
		File.WriteAllBytes(tmp, daten.ToArray());
		File.Move(tmp, ziel, overwrite: true);
	}

	public static SKBitmap? Laden(string ordner)
	{
		string pfad = Path.Combine(ordner, Dateiname);
		if (!File.Exists(pfad)) return null;
		using var zwischen = SKBitmap.Decode(pfad);
		// Returns null when the file is missing or cannot be decoded.
		return zwischen?.Copy(SKColorType.Rgba8888);
	}

	public static void Loeschen(string ordner)
	{
		string pfad = Path.Combine(ordner, Dateiname);
		if (File.Exists(pfad)) File.Delete(pfad);
	}
	public const string Dateiname = "Unterschrift.png";
}
