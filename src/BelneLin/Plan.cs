/*
 * Reads a signature profile from JSON and turns it into a Plan. Build checks the schema, size
 * limits, disallowed HTML constructs and every image. It then replaces each cid img tag with a
 * unique text marker and records the image and its pixel size under that marker. Install writes
 * Html into Word and swaps each marker for its picture. Read only validates by building a plan and
 * then discarding it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace BelneLin
{
    public sealed class Plan
    {
        public string Html;
        public List<PlannedPicture> Pictures = new List<PlannedPicture>();

        public static Profile Read(string path)
        {
            // The 10 MiB limit is checked on the file length before reading; the decoder throws on
            // invalid UTF-8 bytes.
            if (new FileInfo(path).Length > 10 * 1024 * 1024) throw new Exception("Die Signaturdatei ist zu groß.");
            var raw = File.ReadAllText(path, new UTF8Encoding(false, true));
            var serializer = new JavaScriptSerializer { MaxJsonLength = 10 * 1024 * 1024 };
            var data = serializer.Deserialize<Profile>(raw);
            Build(data); // Validierung
            return data;
        }

        public static Plan Build(Profile data)
        {
            if (data == null || data.schemaVersion != 1 || string.IsNullOrWhiteSpace(data.name) || string.IsNullOrWhiteSpace(data.html) || data.images == null)
                throw new Exception("Diese Datei ist keine gültige LANDAREN-Signaturdatei. Bitte im Generator neu herunterladen.");
            // Rejects more than ten images, and HTML containing script, iframe, object, embed,
            // link or base tags, on…= attributes or url( expressions.
            if (data.images.Length > 10 || Regex.IsMatch(data.html, "<(?:script|iframe|object|embed|link|base)\\b|\\bon\\w+\\s*=|url\\s*\\(", RegexOptions.IgnoreCase))
                throw new Exception("Die Datei enthält nicht unterstützte Inhalte.");
            var assets = new Dictionary<string, Picture>(StringComparer.Ordinal);
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long total = 0;
            foreach (var picture in data.images)
            {
                if (picture == null || !Regex.IsMatch(picture.fileName ?? "", "^[a-z][a-z0-9-]{0,79}\\.png$") || !Regex.IsMatch(picture.contentId ?? "", "^[a-z0-9-]+@signature\\.local$") || assets.ContainsKey(picture.contentId) || !names.Add(picture.fileName))
                    throw new Exception("Ein Bildname in der Signaturdatei ist ungültig.");
                // Invalid Base64 throws a FormatException rather than the messages here.
                var content = Convert.FromBase64String(picture.base64 ?? "");
                total += content.Length;
                // Each image needs at least 24 bytes and the expected eight leading bytes; all
                // images together may total 6 MiB.
                if (content.Length < 24 || total > 6 * 1024 * 1024 || BitConverter.ToString(content, 0, 8) != "89-50-4E-47-0D-0A-1A-0A")
                    throw new Exception("Ein Bild in der Datei ist beschädigt.");
                assets.Add(picture.contentId, picture);
            }
            var plan = new Plan();
            var used = new HashSet<string>();
            // A per-build GUID makes the markers unlikely to occur in the signature text itself.
            var prefix = "AWOIMAGE" + Guid.NewGuid().ToString("N");
            plan.Html = Regex.Replace(data.html, "<img\\b[^>]*>", tag =>
            {
                var src = Regex.Match(tag.Value, "\\bsrc\\s*=\\s*[\"']cid:([^\"']+)[\"']", RegexOptions.IgnoreCase);
                Picture picture;
                // The whole img tag is replaced; its src must be a quoted cid: reference to a
                // known image, and each image may be placed only once.
                if (!src.Success || !assets.TryGetValue(src.Groups[1].Value, out picture) || !used.Add(picture.contentId))
                    throw new Exception("Ein Bild fehlt oder ist nur verlinkt. Bitte die Datei neu herunterladen.");
                int width, height;
                // Both attributes must be quoted digits from 1 to 1000; a missing attribute yields
                // an empty group, which fails TryParse.
                if (!int.TryParse(Regex.Match(tag.Value, "\\bwidth\\s*=\\s*[\"'](\\d+)[\"']", RegexOptions.IgnoreCase).Groups[1].Value, out width) ||
                    !int.TryParse(Regex.Match(tag.Value, "\\bheight\\s*=\\s*[\"'](\\d+)[\"']", RegexOptions.IgnoreCase).Groups[1].Value, out height) || width < 1 || height < 1 || width > 1000 || height > 1000)
                    throw new Exception("Die Bildgröße ist ungültig.");
                // The index follows tag order: the third img tag becomes prefix + "2".
                var marker = prefix + plan.Pictures.Count;
                plan.Pictures.Add(new PlannedPicture { Asset = picture, Marker = marker, Width = width, Height = height });
                return marker;
            }, RegexOptions.IgnoreCase | RegexOptions.Singleline);
            // Together with the once-only check, every image must be placed exactly once.
            if (used.Count != assets.Count) throw new Exception("Ein Bild hat keine Position in der Signatur.");
            return plan;
        }
    }
}
