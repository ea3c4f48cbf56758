/*
 * Decodes an image file into an RGBA bitmap with SkiaSharp, rejects unreadable or oversized input,
 * applies the EXIF orientation and records whether the JPEG has one component and whether any
 * pixel is visibly transparent. Laden is the only way to build an instance. Schreiben then embeds
 * it in a PDF, either reusing the original JPEG bytes or handing the bitmap to Bildstrom. The
 * instance owns the bitmap, and Dispose releases it.
 */
using PdfSharp.Pdf;
using SkiaSharp;

namespace DraveRa.Kern.Bilder;
public sealed class BildDatei : IDisposable {
  /// <summary>Die decodierte Bitmap.</summary>
  public SKBitmap Bild { get; }
  /// <summary>Die Roh-JPEG-Daten, wenn das Quellbild ohne neue
  /// Kompression eingebettet werden kann.</summary>
  public byte[]? Jpeg { get; }
  public bool Grau { get; }
  public bool HatAlpha { get; }

  private BildDatei(SKBitmap bild, byte[]? jpeg, bool grau, bool alpha)
    { Bild=bild; Jpeg=jpeg; Grau=grau; HatAlpha=alpha; }

  /// <summary>Dekodierungsbombenschutz vor dem Decode in den
  /// Bitmap-Speicher.</summary>
  public const long MaxPixel=100_000_000;

  public static BildDatei Laden(byte[] daten) {
    using var codec=SKCodec.Create(new MemoryStream(daten))
      ?? throw new PdfFehler("Das Bild lässt sich nicht lesen (Formate: "+
        "JPEG, PNG, GIF, BMP, WebP).");
    var info=codec.Info;
    // The product is computed as long so that large dimensions cannot overflow int. The check uses
    // only the header, before any pixel memory is allocated.
    if ((long)info.Width*info.Height>MaxPixel)
      throw new PdfFehler("Das Bild ist zu gross.");
    bool jpeg=codec.EncodedFormat==SKEncodedImageFormat.Jpeg;
    var ziel=new SKImageInfo(info.Width,info.Height,
      SKColorType.Rgba8888,
      info.AlphaType==SKAlphaType.Opaque?SKAlphaType.Opaque
                                        :SKAlphaType.Unpremul);
    var bmp=new SKBitmap(ziel);
    var erg=codec.GetPixels(ziel,bmp.GetPixels());
    // IncompleteInput is accepted, so a truncated file still yields a bitmap from whatever was
    // decoded.
    if (erg is not (SKCodecResult.Success or SKCodecResult.IncompleteInput)) {
      bmp.Dispose();
      throw new PdfFehler("Das Bild lässt sich nicht lesen.");
    }
    // EXIF-Orientierung anwenden.
    var o=codec.EncodedOrigin;
    var fertig=Ausrichten(bmp,o);
    // Ausrichten returns the same bitmap for TopLeft. The decoded bitmap is freed only when a
    // rotated copy replaced it.
    if (!ReferenceEquals(fertig,bmp)) bmp.Dispose();
    int komponenten=jpeg?JpegKomponenten(daten):0;
    // Only sources that declare non-opaque alpha are scanned pixel by pixel.
    bool alpha=info.AlphaType!=SKAlphaType.Opaque&&HatTransparenz(fertig);
    // JPEG-Wiederverwendung nur ohne EXIF-Drehung und bei 1 oder 3 Komponenten.
    byte[]? rein=jpeg&&o==SKEncodedOrigin.TopLeft
      &&komponenten is 1 or 3?daten:null;
    return new BildDatei(fertig,rein,komponenten==1,alpha);
  }


  private static bool HatTransparenz(SKBitmap b) {
    var px=b.GetPixelSpan();
    for (int y=0;y<b.Height;y++)
      for (int x=0;x<b.Width;x++)
        if (px[y*b.RowBytes+x*4+3]<250) return true;
    return false;
  }

  /// <summary>EXIF-Orientierung anwenden.</summary>
  private static SKBitmap Ausrichten(SKBitmap b,SKEncodedOrigin o) {
    if (o==SKEncodedOrigin.TopLeft) return b;
    bool quer=o is SKEncodedOrigin.LeftTop or SKEncodedOrigin.RightTop
      or SKEncodedOrigin.RightBottom or SKEncodedOrigin.LeftBottom;
    var ziel=new SKBitmap(new SKImageInfo(quer?b.Height:b.Width,
      quer?b.Width:b.Height,b.ColorType,b.AlphaType));
    using (var cv=new SKCanvas(ziel)) {
      float w=b.Width,h=b.Height;
      switch (o) {
        case SKEncodedOrigin.TopRight:    cv.Scale(-1,1,0,0);
          cv.Translate(-w,0); break;
        case SKEncodedOrigin.BottomRight: cv.RotateDegrees(180);
          cv.Translate(-w,-h); break;
        case SKEncodedOrigin.BottomLeft:  cv.Scale(1,-1,0,0);
          cv.Translate(0,-h); break;
        case SKEncodedOrigin.LeftTop:     cv.RotateDegrees(90);
          cv.Scale(1,-1,0,0); break;
        case SKEncodedOrigin.RightTop:    cv.Translate(h,0);
          cv.RotateDegrees(90); break;
        case SKEncodedOrigin.RightBottom: cv.Translate(h,w);
          cv.RotateDegrees(90); cv.Scale(-1,1); cv.Translate(0,0); break;
        case SKEncodedOrigin.LeftBottom:  cv.Translate(0,w);
          cv.RotateDegrees(-90); break;
      }
      using var img=SKImage.FromBitmap(b);
      cv.DrawImage(img,0,0);
    }
    return ziel;
  }

  /// <summary>Anzahl der Komponenten aus dem Start-of-Frame-Marker.</summary>
  private static int JpegKomponenten(byte[] d) {
    // Scanning starts after the two SOI bytes. The bound i+9 < length keeps the component-count
    // read inside the array.
    for (int i=2;i+9<d.Length;) {
      if (d[i]!=0xFF) { i++; continue; }
      byte m=d[i+1];
      // These are the SOF markers, excluding C4, C8 and CC. The count follows FF Cn, a 2-byte
      // length, 1-byte precision, 2-byte height and 2-byte width, so it sits at i+9.
      if (m>=0xC0 && m<=0xCF && m!=0xC4 && m!=0xC8 && m!=0xCC)
        return d[i+9];
      // These markers have no length field, so only the two marker bytes are skipped.
      if (m==0x01 || m>=0xD0 && m<=0xD8) { i+=2; continue; }
      int len=d[i+2]<<8|d[i+3];
      if (len<2) return 0;
      i+=2+len;
    }
    return 0;
  }

  /// <summary>Bild als Bildobjekt an das Dokument schreiben.</summary>
  public PdfDictionary Schreiben(PdfDocument doc) {
    // Transparency takes precedence over reusing the raw JPEG bytes.
    if (HatAlpha) return Bildstrom.SchreibeMitAlpha(doc,Bild);
    if (Jpeg!=null) {
      var bild=PdfHilfe.NeuerStrom(doc,Jpeg,false);
      Bildstrom.Beschreiben(bild,Bild.Width,Bild.Height,Grau,"/DCTDecode");
      return bild;
    }
    return Bildstrom.Schreibe(doc,Bild,
      Bild.Width*Bild.Height>250_000&&Fotoartig(Bild),
      92,null,null);
  }
  private static bool Fotoartig(SKBitmap b) {
    var farben=new HashSet<int>();
    var px=b.GetPixelSpan();
    // The step yields roughly 4000 samples. For example, 2000x1000 gives sqrt(500), about 22, so
    // about 91x46 samples are taken.
    int schritt=Math.Max(1,(int)Math.Sqrt((double)b.Width*b.Height/4000));
    for (int y=0;y<b.Height;y+=schritt)
      for (int x=0;x<b.Width;x+=schritt) {
        int i=y*b.RowBytes+x*4;
        // Each channel is cut to 5 bits, which gives a 15-bit colour key. More than 600 distinct
        // keys mark the image as photo-like.
        farben.Add(px[i]>>3<<10|px[i+1]>>3<<5|px[i+2]>>3);
        if (farben.Count>600) return true;
      }
    return false;
  }

  public void Dispose() => Bild.Dispose();
}
