/*
 * Verifies an EP1- product key and returns its licence data. The key text is
 * Crockford-Base32-decoded, and the trailing 64 bytes are split off as an ECDSA P-256 signature.
 * That signature is checked against each configured public key over a domain prefix followed by
 * the payload. Only after a signature matches is the payload parsed as JSON into ProDaten. Every
 * rejection, whether from length, prefix, encoding, signature, fields or dates, returns null
 * instead of throwing.
 */
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace DraveRa.Kern.Pro;

/// <summary>
/// Prüft einen Pro-Schlüssel (EP1-…): Layout <c>payload ‖ signatur(64 Byte r‖s)</c>,
/// signiert über <c>Bereich ‖ payload</c>.
/// </summary>
public sealed class ProPruefer
{
    public const string Praefix = "EP1";
    /// <summary>
    /// Base64-encoded SPKI public keys, tried in order; a signature from any one of them is enough.
    /// </summary>
    private readonly string[] _schluessel;

    /// <summary>
    /// Prepended to the payload before verification, so a signature over the same bytes made for
    /// another purpose does not verify here.
    /// </summary>
    private static readonly byte[] Bereich = System.Text.Encoding.ASCII.GetBytes("EifachDraveRa-Lizenz-v1\0");
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    // Ordnung der Kurve P-256.
    private static readonly BigInteger Ordnung = BigInteger.Parse(
        "0FFFFFFFF00000000FFFFFFFFFFFFFFFFBCE6FAADA7179E84F3B9CAC2FC632551",
        NumberStyles.HexNumber, CultureInfo.InvariantCulture);

    public ProPruefer() : this(new[]
    {
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEFR3X4DQmclWZ5ZAwtHtsnF8GRB35joo1+RkKRg7IxhdQCttVEGzNxFPDuuE76PdsTcCNCgAgtqcLwC4JnTzmHw==",
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEW6yADdHFZ8fIDJeyQbdwx+bbypMWAc450HENFlOmTnHokIUz7jBhU06P4eU8elxyWdKjIl/m5AEavHUylKA+eQ=="
    }) { }

    /// <summary>
    /// The keys are not parsed here; a malformed entry only surfaces, and is skipped, inside
    /// Pruefe.
    /// </summary>
    public ProPruefer(params string[] spki) => _schluessel = spki;

    /// <summary>Liefert die Lizenzdaten zu einem Schlüssel, oder <c>null</c> wenn der Schlüssel
    /// zu keinem der öffentlichen Schlüssel passt, unvollständig oder manipuliert ist.</summary>
    public ProDaten? Pruefe(string text)
    {
        text = text.Trim();
        // The prefix is compared case-insensitively, and the length cap bounds the decoding work.
        if (text.Length > 4000 || !text.StartsWith($"{Praefix}-", StringComparison.OrdinalIgnoreCase))
            return null;
        var alle = Base32Lesen(text[(Praefix.Length + 1)..]);
        // At least one payload byte must remain after the 64 signature bytes.
        if (alle is null || alle.Length <= 64)
            return null;                                            // zu kurz für Payload + Signatur

        var payload = alle[..^64];
        var signatur = alle[^64..];
        // Bytes 32 to 63 hold s. Any s above half the curve order is refused, so of the two
        // equally valid signatures s and n−s for a payload, only the lower one passes.
        if (new BigInteger(signatur.AsSpan(32), isUnsigned: true, isBigEndian: true) > Ordnung / 2)
            return null;                                            // low-s: keine formbaren Signaturen

        var nachricht = Bereich.Concat(payload).ToArray();          // Bereichstrennung
        var gueltig = false;
        foreach (var spki in _schluessel)
        {
            try
            {
                using var ecdsa = ECDsa.Create();
                ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(spki), out _);
                // A 64-byte r‖s array matches the fixed-field format that ECDsa.VerifyData expects
                // by default.
                if (ecdsa.VerifyData(nachricht, signatur, HashAlgorithmName.SHA256)) { gueltig = true; break; }
            }
            catch (Exception ex) when (ex is CryptographicException or FormatException) { /* kaputter Key-Eintrag: nächster */ }
        }
        if (!gueltig)
            return null;

        try
        {
            var inhalt = System.Text.Json.JsonSerializer.Deserialize<Inhalt>(payload);
            // Every field must be present and art must be exactly "abo"; an unknown stufe string
            // becomes null in the switch below.
            if (inhalt is null || inhalt.Id is null || inhalt.Kunde is null || inhalt.Email is null
                || inhalt.Art != "abo" || inhalt.Stufe is null || inhalt.Ausgestellt is null || inhalt.GueltigBis is null)
                return null;
            var stufe = inhalt.Stufe switch
            {
                "pro" => Stufe.Pro,
                "max" => Stufe.Max,
                "ultra" => Stufe.Ultra,
                _ => (Stufe?)null
            };
            if (stufe is not Stufe erkannteStufe || !Enum.IsDefined(erkannteStufe))
                return null;
            return new ProDaten(
                inhalt.Id,
                inhalt.Kunde,
                inhalt.Email,
                erkannteStufe,
                DateOnly.ParseExact(inhalt.Ausgestellt, "yyyy-MM-dd", CultureInfo.InvariantCulture),
                DateOnly.ParseExact(inhalt.GueltigBis, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or FormatException) { return null; }
    }

    /// <summary>Base32-Decoder mit Crockford-Alphabet: Groß-/Kleinschreibung egal, I/L→1 und O→0,
    /// Leerraum und Striche werden übersprungen, keine Teilbyte-Reste.</summary>
    private static byte[]? Base32Lesen(string text)
    {
        var bytes = new List<byte>(text.Length * 5 / 8);
        var acc = 0;
        var bits = 0;
        foreach (var ch in text)
        {
            if (ch is '\t' or '\n' or '\r' or ' ' or '-')
                continue;                                   // optische Trennung — der Prüfer normalisiert
            // Upper-casing and the I/L/O substitutions run before the lookup. U is not in the
            // alphabet, so it fails the lookup.
            var zeichen = char.ToUpperInvariant(ch) switch { 'I' or 'L' => '1', 'O' => '0', var k => k };
            var wert = Alphabet.IndexOf(zeichen);
            if (wert < 0)
                return null;                                // verbotenes Zeichen → ungültig

            // Each character adds 5 bits, and a byte is emitted whenever at least 8 are buffered.
            acc = (acc << 5) | wert;
            bits += 5;
            if (bits >= 8)
            {
                bits -= 8;
                bytes.Add((byte)(acc >> bits));
                acc &= (1 << bits) - 1;                     // nur die Rest-Bits behalten
            }
        }
        // Trailing bits must be fewer than 5 and all zero. For example, "ZZ" gives acc=1023 and
        // bits=10, emits 255, and leaves acc=3 with bits=2, so it is rejected.
        return bits >= 5 || acc != 0 ? null : bytes.ToArray();   // kein Teilbyte-Rest
    }

    private sealed record Inhalt(
        [property: JsonPropertyName("id")] string Id,
        [property: JsonPropertyName("kunde")] string Kunde,
        [property: JsonPropertyName("email")] string Email,
        [property: JsonPropertyName("art")] string Art,
        [property: JsonPropertyName("stufe")] string Stufe,
        [property: JsonPropertyName("ausgestellt")] string Ausgestellt,
        [property: JsonPropertyName("gueltigBis")] string GueltigBis);
}
