/*
 * Turns a signature profile into a Word e-mail signature. It writes the validated HTML into a
 * fresh temp folder and has a hidden Word instance insert it into a new document. Each picture
 * marker is then swapped for its decoded image at the planned size, and the document content is
 * registered as the default signature for new messages and replies. It returns the name it used
 * and the previous defaults; the document, Word and the temp folder are released in finally,
 * whether the install succeeds or fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BelneLin
{
    public sealed class InstallResult
    {
        /// <summary>
        /// Name is the entry name actually registered, which may carry a number suffix; PreviousNew
        /// and PreviousReply are the default signature names Word had before this install.
        /// </summary>
        public string Name, PreviousNew, PreviousReply;
    }

    /// <summary>
    /// Lässt Word die Signatur mit ihren Bildern speichern und für neue E-Mails
    /// und Antworten auswählen. Bisherige Signaturen bleiben erhalten.
    /// </summary>
    public static class OfficeInstaller
    {
        /// <summary>Startet Word (unsichtbar) über seine ProgID.</summary>
        public static Func<object> StartWord = delegate { return Activator.CreateInstance(Type.GetTypeFromProgID("Word.Application", true)); };

        public static InstallResult Install(Profile profile)
        {
            Log.BeginAttempt("Signatur \"" + profile.name + "\" über Word einrichten");
            // A GUID makes the folder unique per call, so parallel or leftover runs never share
            // files.
            var folder = Path.Combine(Path.GetTempPath(), "LANDAREN-" + Guid.NewGuid().ToString("N"));
            // Late-bound Word objects, declared outside try so finally can close whatever was
            // created before a failure.
            dynamic word = null, document = null;
            try
            {
                // Validation runs first, so an invalid profile throws before any folder or Word
                // process exists.
                var plan = Plan.Build(profile);
                Directory.CreateDirectory(folder);
                var htmlFile = Path.Combine(folder, "signatur.htm");
                File.WriteAllText(htmlFile, "<!DOCTYPE html>\r\n<html><head><meta charset=\"utf-8\"></head><body>" + plan.Html + "</body></html>", new UTF8Encoding(false));
                word = StartWord();
                word.Visible = false;
                document = word.Documents.Add();
                // The text now holds Plan's markers where the img tags were.
                document.Content.InsertFile(htmlFile);
                foreach (var picture in plan.Pictures)
                {
                    var file = Path.Combine(folder, picture.Asset.fileName);
                    File.WriteAllBytes(file, Convert.FromBase64String(picture.Asset.base64));
                    var range = document.Content;
                    // A successful Find.Execute narrows range from the whole content to the found
                    // marker, so the picture is inserted in place of that marker.
                    if (!range.Find.Execute(picture.Marker)) throw new Exception("Word hat die Stelle für ein Bild nicht gefunden.");
                    // LinkToFile false and SaveWithDocument true embed the image rather than
                    // linking to the temp file that is deleted afterwards.
                    var shape = document.InlineShapes.AddPicture(file, false, true, range);
                    // Word rechnet in Punkten: 1 Pixel = 0,75 Punkt.
                    shape.Width = picture.Width * 0.75f;
                    // Example: a 200 × 80 pixel image becomes 150 × 60 points.
                    shape.Height = picture.Height * 0.75f;
                }
                var signature = word.EmailOptions.EmailSignature;
                // The old defaults are read before lines below overwrite them.
                var result = new InstallResult { Name = profile.name, PreviousNew = signature.NewMessageSignature, PreviousReply = signature.ReplyMessageSignature };
                var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var entry in signature.EmailSignatureEntries) taken.Add((string)entry.Name);
                // Case-insensitive uniqueness: with "Büro" and "büro (2)" taken, the loop tries
                // "Büro (2)" and settles on "Büro (3)".
                for (int number = 2; taken.Contains(result.Name); number++) result.Name = profile.name + " (" + number + ")";
                signature.EmailSignatureEntries.Add(result.Name, document.Content);
                signature.NewMessageSignature = result.Name;
                signature.ReplyMessageSignature = result.Name;
                Log.Info("Signatur gespeichert: " + result.Name + " (bisher neu: " + result.PreviousNew + ", bisher Antwort: " + result.PreviousReply + ")");
                return result;
            }
            catch (Exception error)
            {
                Log.Error("Einrichtung über Word fehlgeschlagen", error);
                // Rethrows the original exception after logging it.
                throw;
            }
            finally
            {
                // Each cleanup step has its own try so a failing Close still lets Quit and the
                // folder deletion run; false discards changes without prompting.
                try { if (document != null) document.Close(false); } catch { }
                try { if (word != null) word.Quit(false); } catch { }
                try { Directory.Delete(folder, true); } catch { }
            }
        }
    }
}
