// Stand-in für Microsoft Word, das hier nicht zu haben ist: nur die Mitglieder, die
// OfficeInstaller per COM aufruft. Das Dokument ist HTML-Text; Signaturen legt es wie
// Word unter %APPDATA%\Microsoft\Signatures ab, die Auswahl unter HKCU (MailSettings).
// Main startet den Signaturassistenten mit diesem Stand-in an Stelle von Word.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Word
{
    public static class Start
    {
        [STAThread]
        public static int Main(string[] args)
        {
            BelneLin.OfficeInstaller.StartWord = delegate { return new Application(); };
            return BelneLin.Program.Main(args);
        }
    }

    public sealed class Application
    {
        public bool Visible { get; set; }
        /// <summary>
        /// Each call returns a new, empty collection in this stub, while Word's Documents
        /// collection keeps every open document.
        /// </summary>
        public Documents Documents { get { return new Documents(); } }
        public EmailOptions EmailOptions { get { return new EmailOptions(); } }
        /// <summary>
        /// Quit does nothing here and ignores saveChanges, whereas Word closes the application.
        /// </summary>
        public void Quit(bool saveChanges) { }
    }

    public sealed class Documents
    {
        public Document Add() { return new Document(); }
    }

    public sealed class Document
    {
        // Ein Bild steht im Text als ein Zeichen; Shapes hält die Bilder in ihrer Reihenfolge.
        internal const char Shape = '\uFFFC';
        internal string Text = "";
        internal readonly List<InlineShape> Shapes = new List<InlineShape>();
        public Range Content { get { return new Range(this, 0, Text.Length); } }
        public InlineShapes InlineShapes { get { return new InlineShapes(this); } }
        public void Close(bool saveChanges) { }
    }

    public sealed class Range
    {
        internal readonly Document Document;
        internal int Start, End;
        internal Range(Document document, int start, int end) { Document = document; Start = start; End = end; }
        public Find Find { get { return new Find(this); } }
        internal string Text { get { return Document.Text.Substring(Start, End - Start); } }
        internal int ShapesBefore { get { return Document.Text.Take(Start).Count(c => c == Document.Shape); } }

        public void InsertFile(string fileName)
        {
            var html = File.ReadAllText(fileName);
            var body = Regex.Match(html, "<body[^>]*>(.*)</body>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            Replace(body.Success ? body.Groups[1].Value : html);
        }

        internal void Replace(string text)
        {
            Document.Text = Document.Text.Substring(0, Start) + text + Document.Text.Substring(End);
            End = Start + text.Length;
        }
    }

    public sealed class Find
    {
        private readonly Range range;
        internal Find(Range range) { this.range = range; }

        public bool Execute(string findText)
        {
            var found = range.Document.Text.IndexOf(findText, range.Start, range.End - range.Start, StringComparison.Ordinal);
            if (found < 0) return false;
            range.Start = found;
            range.End = found + findText.Length;
            return true;
        }
    }

    public sealed class InlineShapes
    {
        private readonly Document document;
        internal InlineShapes(Document document) { this.document = document; }

        public InlineShape AddPicture(string fileName, bool linkToFile, bool saveWithDocument, Range range)
        {
            // linkToFile and saveWithDocument are ignored in this stub, so the picture bytes are
            // always kept, while Word honors both flags. Width and Height also start at 0 here,
            // whereas Word sets them from the picture's size.
            var shape = new InlineShape { FileName = Path.GetFileName(fileName), Picture = File.ReadAllBytes(fileName) };
            document.Shapes.Insert(range.ShapesBefore, shape);
            range.Replace(Document.Shape.ToString());
            return shape;
        }
    }

    public sealed class InlineShape
    {
        internal string FileName;
        internal byte[] Picture;
        public float Width { get; set; }
        public float Height { get; set; }
    }

    public sealed class EmailOptions
    {
        public EmailSignature EmailSignature { get { return new EmailSignature(); } }
    }

    public sealed class EmailSignature
    {
        private const string Settings = @"Software\Microsoft\Office\16.0\Common\MailSettings";
        public string NewMessageSignature { get { return Read("NewSignature"); } set { Write("NewSignature", value); } }
        public string ReplyMessageSignature { get { return Read("ReplySignature"); } set { Write("ReplySignature", value); } }
        public EmailSignatureEntries EmailSignatureEntries { get { return new EmailSignatureEntries(); } }

        private static string Read(string name)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(Settings))
                return key == null ? "" : (string)key.GetValue(name, "");
        }

        private static void Write(string name, string value)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(Settings))
                key.SetValue(name, value);
        }
    }

    public sealed class EmailSignatureEntries : IEnumerable
    {
        private static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Signatures");

        public IEnumerator GetEnumerator()
        {
            Directory.CreateDirectory(Folder);
            return Directory.GetFiles(Folder, "*.htm").Select(file => new EmailSignatureEntry { Name = Path.GetFileNameWithoutExtension(file) }).GetEnumerator();
        }

        public EmailSignatureEntry Add(string name, Range range)
        {
            var pictures = Path.Combine(Folder, name + "-Dateien");
            Directory.CreateDirectory(pictures);
            var shapes = range.Document.Shapes.Skip(range.ShapesBefore).GetEnumerator();
            var html = Regex.Replace(range.Text, Document.Shape.ToString(), delegate
            {
                shapes.MoveNext();
                File.WriteAllBytes(Path.Combine(pictures, shapes.Current.FileName), shapes.Current.Picture);
                return "<img src=\"" + Uri.EscapeDataString(name) + "-Dateien/" + shapes.Current.FileName + "\" width=\"" + Math.Round(shapes.Current.Width / 0.75) + "\" height=\"" + Math.Round(shapes.Current.Height / 0.75) + "\">";
            });
            File.WriteAllText(Path.Combine(Folder, name + ".htm"), "<html><head><meta charset=\"utf-8\"></head><body>" + html + "</body></html>", new UTF8Encoding(false));
            return new EmailSignatureEntry { Name = name };
        }
    }

    public sealed class EmailSignatureEntry
    {
        public string Name { get; set; }
    }
}
