/*
 * Tests the plan built from a profile and the --validate mode. With --validate, Program.Main
 * writes either VALID with the image count or INVALID with the refusal message into the named
 * file, and returns 0 or 1. Plan.Build must replace each cid image tag by its picture's marker and
 * keep the width and height. Each case in Refusals changes one detail of the sample profile and
 * names the exact message of the exception Build must throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace BelneLin.Tests
{
    public class PlanTests
    {
        [Fact]
        public void ValidateWritesValidOrInvalid()
        {
            var result = Path.GetTempFileName();
            Assert.Equal(0, Program.Main(new[] { "--validate", Data.File(Data.Profile()), result }));
            Assert.Equal("VALID; embedded images=2", File.ReadAllText(result));

            var bad = Data.Profile();
            bad.html += "<script>";
            Assert.Equal(1, Program.Main(new[] { "--validate", Data.File(bad), result }));
            Assert.Equal("INVALID: Die Datei enthält nicht unterstützte Inhalte.", File.ReadAllText(result));
        }

        [Fact]
        public void BuildPutsMarkersWhereTheImagesStood()
        {
            var plan = Plan.Build(Data.Profile());
            // The logo tag uses double quotes and the icon tag single quotes. Each whole tag,
            // attributes included, gives way to its marker.
            Assert.Equal("<p>Gruß" + plan.Pictures[0].Marker + " Ende " + plan.Pictures[1].Marker + "</p>", plan.Html);
            Assert.Equal(new[] { "logo.png 120x40", "icon.png 16x16" }, plan.Pictures.Select(p => p.Asset.fileName + " " + p.Width + "x" + p.Height));
        }

        static object[] Case(Action<Profile> change, string message) { return new object[] { change, message }; }

        public static IEnumerable<object[]> Refusals()
        {
            const string Unsupported = "Die Datei enthält nicht unterstützte Inhalte.", Name = "Ein Bildname in der Signaturdatei ist ungültig.",
                Missing = "Ein Bild fehlt oder ist nur verlinkt. Bitte die Datei neu herunterladen.", Size = "Die Bildgröße ist ungültig.";
            yield return Case(p => p.schemaVersion = 2, "Diese Datei ist keine gültige LANDAREN-Signaturdatei. Bitte im Generator neu herunterladen.");
            yield return Case(p => p.html += "<SCRIPT src=x>", Unsupported);
            yield return Case(p => p.html += "<b onclick = x>", Unsupported);
            yield return Case(p => p.html += "<p style='background: url (x)'>", Unsupported);
            // Eleven pictures are refused as unsupported, while the sample with two passes.
            yield return Case(p => p.images = Enumerable.Repeat(p.images[0], 11).ToArray(), Unsupported);
            // An upper-case file name and a contentId outside signature.local both count as an
            // invalid name.
            yield return Case(p => p.images[0].fileName = "Logo.png", Name);
            yield return Case(p => p.images[0].contentId = "logo@example.org", Name);
            // These bytes have the same length as the sample pictures but lack the PNG header, so
            // the data counts as damaged.
            yield return Case(p => p.images[1].base64 = Convert.ToBase64String(new byte[24]), "Ein Bild in der Datei ist beschädigt.");
            // Either an src without cid: or one that points at an unknown contentId leaves that
            // picture without a reference, giving the same message.
            yield return Case(p => p.html = p.html.Replace("cid:logo", "logo"), Missing);
            yield return Case(p => p.html = p.html.Replace("cid:logo", "cid:fremd"), Missing);
            // A width of 0 and a height of 1001 are both refused as sizes.
            yield return Case(p => p.html = p.html.Replace("'16' height", "'0' height"), Size);
            yield return Case(p => p.html = p.html.Replace("\"40\"", "\"1001\""), Size);
            // Renaming the icon's tag leaves its picture with no img tag to take its place.
            yield return Case(p => p.html = p.html.Replace("<img src='cid:icon", "<i src='cid:icon"), "Ein Bild hat keine Position in der Signatur.");
        }

        [Theory, MemberData(nameof(Refusals))]
        public void BuildRefuses(Action<Profile> change, string message)
        {
            var profile = Data.Profile();
            change(profile);
            // Assert.Throws matches the exact type, so Build must throw the base Exception class
            // and not a subclass.
            Assert.Equal(message, Assert.Throws<Exception>(() => Plan.Build(profile)).Message);
        }
    }
}
