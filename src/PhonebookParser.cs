/*
 * Turns vCard phonebook text into deduplicated contacts and records counts about each transfer.
 * Parse unfolds continuation lines and splits the text into cards. It reads each property through
 * PropertyName and DecodeValue, keeps the first email, organisation, title and usable photo, and
 * collects unique normalized numbers. Cards without numbers are dropped, and contacts with
 * identical number lists collapse to the first. RecordShape counts cards and TEL lines from the
 * raw text separately for diagnostics.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Continuum.Native;

internal static class PhonebookParser
{
    internal static Contact[] Parse(string text)
    {
        text = Unfold(text);
        // This split is case-sensitive. Any text before the first card also becomes a block, but
        // it is discarded later because it has no TEL line.
        var blocks = text.Split("BEGIN:VCARD", StringSplitOptions.RemoveEmptyEntries);
        var contacts = new List<Contact>();
        foreach (var block in blocks)
        {
            string? name = null, photo = null, email = null, company = null, title = null;
            List<string> numbers = [];
            foreach (var raw in block.Split('\n'))
            {
                var line = raw.Trim();
                var separator = line.IndexOf(':');
                if (separator < 0) continue;
                var key = line[..separator];
                var value = DecodeValue(line[(separator + 1)..]);
                var property = PropertyName(key);
                // FN always overwrites the name, while N only fills an empty one by reversing its
                // non-empty parts, e.g. "Doe;Jane;;;" becomes "Jane Doe".
                if (property == "FN") name = value;
                else if (name is null && property == "N") name = string.Join(' ', value.Split(';').Where(x => x.Length > 0).Reverse());
                else if (property == "TEL")
                {
                    var number = Normalize(value);
                    // Numbers shorter than three characters are ignored, and duplicates are
                    // compared after normalization.
                    if (number.Length >= 3 && !numbers.Contains(number)) numbers.Add(number);
                }
                else if (property == "EMAIL" && email is null) email = value;
                else if (property == "ORG" && company is null) company = value.Replace(';', ' ').Trim();
                else if (property == "TITLE" && title is null) title = value;
                else if (property == "PHOTO" && photo is null)
                {
                    // If decoding fails, photo stays null, so a later PHOTO line can still supply
                    // the image.
                    try
                    {
                        var image = Convert.FromBase64String(value);
                        // The MIME type is PNG only when the property key mentions PNG; otherwise
                        // JPEG is assumed.
                        if (image.Length <= 2_000_000)
                            photo = $"data:{(key.Contains("PNG",StringComparison.OrdinalIgnoreCase)?"image/png":"image/jpeg")};base64,{value}";
                    }
                    catch { }
                }
            }
            if (numbers.Count == 0) continue;
            // A card without any name falls back to its first number.
            name = string.IsNullOrWhiteSpace(name) ? numbers[0] : name.Trim();
            // Sorting the digit-only numbers makes the id independent of order, e.g. "5550199" and
            // "+15550100" give seed "15550100|5550199". The id is the first 16 hex characters of
            // its SHA-256.
            var seed = numbers.Count > 0 ? string.Join('|', numbers.Select(number => new string(number.Where(char.IsDigit).ToArray())).Where(number => number.Length > 0).OrderBy(number=>number)) : name.Trim().ToLowerInvariant();
            contacts.Add(new Contact(
                "contact-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(seed))).ToLowerInvariant()[..16],
                name,
                [.. numbers],
                photo,
                email,
                company,
                title));
        }
        // Unlike the id seed, this key keeps card order and '+' signs.
        return contacts.GroupBy(c => string.Join('|', c.Numbers)).Select(g => g.First()).ToArray();
    }
    private static string Unfold(string text)
    {
        text = text.Replace("\r\n", "\n").Replace('\r', '\n');
        // A newline followed by a space or tab marks a folded line, so both are removed to rejoin
        // it.
        return Regex.Replace(text, "\n[ \t]", string.Empty);
    }
    private static string PropertyName(string key)
    {
        // A key like "item1.TEL;TYPE=CELL" yields "TEL".
        var groupedName = key.Split(';')[0];
        return groupedName.Split('.').Last().ToUpperInvariant();
    }

    internal static void RecordShape(byte[] bytes, string text, int parsedCount)
    {
        var unfolded = Unfold(text).Split('\n');
        TransportDiagnostics.Record("pbap", "phonebook-transfer", "completed", null, null, bytes.Length);
        TransportDiagnostics.Record("pbap", "phonebook-cards", "completed", null, null,
            unfolded.Count(line => line.Trim().Equals("BEGIN:VCARD", StringComparison.OrdinalIgnoreCase)));
        TransportDiagnostics.Record("pbap", "phonebook-telephone-fields", "completed", null, null,
            unfolded.Count(line =>
            {
                var separator = line.IndexOf(':');
                return separator > 0 && PropertyName(line[..separator].Trim()) == "TEL";
            }));
        TransportDiagnostics.Record("pbap", "contact-parse", "completed", null, null, parsedCount);
    }
    private static string Normalize(string value)
    {
        // For example, "+1 (555) 010-0100" becomes "+15550100100".
        var leadingPlus = value.TrimStart().StartsWith('+');
        var digits = new string(value.Where(char.IsDigit).ToArray());
        return leadingPlus ? "+" + digits : digits;
    }

    private static string DecodeValue(string value)
    {
        // The \n escape is matched case-insensitively, so \N also becomes a newline.
        value = value.Replace("\\,", ",").Replace("\\;", ";").Replace("\\n", "\n", StringComparison.OrdinalIgnoreCase);
        if (!value.Contains('=')) return value;
        // Runs of quoted-printable bytes decode as UTF-8, e.g. "=C3=A9" becomes "é". Any failure
        // returns the unescaped text.
        try { return Regex.Replace(value.Replace("=\n", string.Empty, StringComparison.Ordinal), "(=[0-9A-Fa-f]{2})+", encoded => Encoding.UTF8.GetString(Convert.FromHexString(encoded.Value.Replace("=", string.Empty, StringComparison.Ordinal)))); }
        catch { return value; }
    }

    internal sealed record Contact(string Id, string Name, string[] Numbers, string? Photo, string? Email, string? Company, string? Title);
}
