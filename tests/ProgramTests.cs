/*
 * Drives the assistant window and the installer against the Word stub, whose factory the
 * constructor sets before each test. Open shows an AssistantForm for a profile file. Wait pumps
 * messages until a control whose text starts with the awaited words appears, and fails after 20
 * seconds. Dispose closes leftover forms and deletes signature files and folders whose names begin
 * with Testsignatur. Other tests check numbering of repeated installs, the saved HTML, the
 * registry choices and the file-type registration done by --register.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace BelneLin.Tests
{
    public class ProgramTests : IDisposable
    {
        const string Install = "Als Standardsignatur verwenden";
        static readonly string Signatures = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Signatures");

        public ProgramTests() { OfficeInstaller.StartWord = delegate { return new Word.Application(); }; }

        public void Dispose()
        {
            // ToList copies the open forms first, because disposing a form removes it from
            // OpenForms during the loop.
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList()) form.Dispose();
            // CreateDirectory returns the folder whether or not it already existed, so the search
            // cannot fail on a missing folder. The directories found are the picture folders saved
            // beside each signature.
            foreach (var entry in Directory.CreateDirectory(Signatures).GetFileSystemInfos("Testsignatur *"))
                if (entry is DirectoryInfo) ((DirectoryInfo)entry).Delete(true); else entry.Delete();
        }

        static IEnumerable<Control> All(Control parent)
        {
            // Recurses depth-first so that controls inside nested containers are found too.
            return parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child)));
        }

        static Control Find(Form form, string text) { return All(form).FirstOrDefault(control => control.Text.StartsWith(text)); }

        static Form Open(string path, string awaited)
        {
            var form = new AssistantForm(path);
            form.Show();
            Wait(form, awaited);
            return form;
        }

        static void Wait(Form form, string text)
        {
            // DoEvents lets the form handle its queued messages, such as status updates, while the
            // test polls every 10 ms.
            for (var end = DateTime.Now.AddSeconds(20); Find(form, text) == null && DateTime.Now < end; System.Threading.Thread.Sleep(10))
                Application.DoEvents();
            Assert.NotNull(Find(form, text));
        }

        [Theory]
        [InlineData("<p>", "Bereit für die Einrichtung", true)]
        [InlineData("<embed>", "Die Datei konnte nicht geöffnet werden.", false)]
        public void WindowOpensFile(string html, string shown, bool installable)
        {
            var profile = Data.Profile();
            profile.html += html;
            var form = Open(Data.File(profile), shown);
            // A file refused by the checks must leave the install button disabled.
            Assert.Equal(installable, Find(form, Install).Enabled);
        }

        [Fact]
        public void WindowInstallsThroughWord()
        {
            var name = "Testsignatur " + Guid.NewGuid().ToString("N");
            var form = Open(Data.File(Data.Profile(name)), "Bereit für die Einrichtung");
            ((Button)Find(form, Install)).PerformClick();
            Wait(form, "Gespeichert – bitte in Outlook prüfen");
            // The trailing line break makes the match require the exact name, with no suffix such
            // as (2) after it.
            Assert.NotNull(Find(form, "Ihre neue Signatur heißt: " + name + "\r\n"));
        }

        [Fact]
        public void WindowOffersHelpWhenWordFails()
        {
            // The factory now throws a COMException, which the window must show with the hint that
            // Office automation is unavailable.
            OfficeInstaller.StartWord = delegate { throw new COMException("Word fehlt", unchecked((int)0x800401E3)); };
            var form = Open(Data.File(Data.Profile()), "Bereit für die Einrichtung");
            ((Button)Find(form, Install)).PerformClick();
            Wait(form, "Die Einrichtung braucht Ihre Hilfe");
            Assert.True(Find(form, "Details kopieren").Visible);
            Assert.True(Find(form, "Protokoll öffnen").Visible);
            // After a failure, the install button is enabled again so the user can retry.
            Assert.True(Find(form, Install).Enabled);
            Assert.NotNull(Find(form, "COMException: Word fehlt\r\n  Ursache: Office-Automatisierung nicht verfügbar"));
        }

        [Fact]
        public void InstallKeepsEarlierSignatures()
        {
            var name = "Testsignatur " + Guid.NewGuid().ToString("N");
            var first = OfficeInstaller.Install(Data.Profile(name));
            // Installing the same name twice must not overwrite the first. The second copy gets
            // the suffix (2), and its Previous values record the name selected before it, the
            // first copy.
            var second = OfficeInstaller.Install(Data.Profile(name));

            Assert.Equal(name, first.Name);
            // The src is matched loosely because its folder part depends on the escaped name. The
            // stub writes Width / 0.75, so 120 here means the installer set the logo to 90 points
            // (90 / 0.75 = 120).
            Assert.Matches("<p>Gruß<img src=\"[^\"]+/logo.png\" width=\"120\" height=\"40\"> Ende <img src=\"[^\"]+/icon.png\" width=\"16\" height=\"16\"></p>",
                File.ReadAllText(Path.Combine(Signatures, name + ".htm")));
            Assert.Equal(name + " (2)", second.Name);
            Assert.Equal(name, second.PreviousNew);
            Assert.Equal(name, second.PreviousReply);
            // The stub stores the selection under this HKCU key, so both defaults must now name
            // the second copy.
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\16.0\Common\MailSettings"))
            {
                Assert.Equal(second.Name, key.GetValue("NewSignature"));
                Assert.Equal(second.Name, key.GetValue("ReplySignature"));
            }
        }

        [Fact]
        public void RegisterTiesTheExtensionToTheProgram()
        {
            Assert.Equal(0, Program.Main(new[] { "--register" }));
            // The extension's default value names the ProgID, whose open command starts this
            // executable with the opened file as its one quoted argument.
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Classes\.awosignatur"))
                Assert.Equal("LANDAREN.SignatureProfile", key.GetValue(""));
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Classes\LANDAREN.SignatureProfile\shell\open\command"))
                Assert.Equal("\"" + Application.ExecutablePath + "\" \"%1\"", key.GetValue(""));
        }
    }
}
