/*
 * Builds the test inputs. A sample profile's HTML places two pictures by cid reference, with width
 * and height given in both quote styles. A helper serializes any profile as JSON into a fresh
 * .awosignatur temp file and returns its path. The assembly attribute makes tests run one at a
 * time, because they share the log file, registry keys and the signature folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace BelneLin.Tests
{
    /// <summary>Signaturdateien für die Tests: zwei Bilder, je ein PNG-Kopf auf 24 Bytes aufgefüllt.</summary>
    static class Data
    {
        public static readonly string Png = Convert.ToBase64String(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }.Concat(new byte[16]).ToArray());

        public static Profile Profile(string name = "Test")
        {
            return new Profile
            {
                schemaVersion = 1,
                name = name,
                html = "<p>Gruß<img src=\"cid:logo@signature.local\" width=\"120\" height=\"40\"> Ende <img src='cid:icon@signature.local' width='16' height='16'></p>",
                images = new[]
                {
                    new Picture { contentId = "logo@signature.local", fileName = "logo.png", base64 = Png },
                    new Picture { contentId = "icon@signature.local", fileName = "icon.png", base64 = Png }
                }
            };
        }

        public static string File(Profile profile)
        {
            // A new GUID per call keeps each test's file apart. The file is left in the temp
            // folder afterwards.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".awosignatur");
            System.IO.File.WriteAllText(path, new JavaScriptSerializer().Serialize(profile));
            return path;
        }
    }
}
