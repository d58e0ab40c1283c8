/*
 * A Windows Forms assistant reads a .awosignatur profile through Plan.Read and passes it to
 * OfficeInstaller.Install on a background STA thread. The entry point also has a --validate mode,
 * which writes a VALID or INVALID line to an output file, and a --register mode, which links the
 * extension to this executable under the current user's classes key. The form moves through three
 * states kept in fields: no profile, where install is disabled; profile loaded, where install is
 * enabled; and completed, where the install button closes the window. The busy flag blocks
 * closing, drops and a second install while the worker runs. FinishBusy clears it on the UI thread
 * through Invoke after both success and failure.
 */
using System;
using System.Windows.Forms;

namespace BelneLin
{
    /// <summary>
    /// Single window that takes the user from choosing a signature file to installing it, holding
    /// the last profile that was read successfully.
    /// </summary>
    public sealed class AssistantForm : Form
    {
        private readonly Label title = new Label();
        private readonly Label stage = new Label();
        private readonly TextBox message = new TextBox();
        private readonly Button choose = new Button();
        private readonly Button install = new Button();
        private readonly Button close = new Button();
        private readonly Button copyDetails = new Button();
        private readonly LinkLabel logLink = new LinkLabel();
        /// <summary>
        /// Text of the last install failure, built on the worker thread and shown in the message
        /// box; the copy button copies it and only becomes visible once it has been set.
        /// </summary>
        private string failureDetails;
        /// <summary>
        /// Reset to null whenever a read fails, so install is enabled only while a readable profile
        /// is held.
        /// </summary>
        private Profile profile;
        /// <summary>
        /// True from BeginInstall until FinishBusy runs; while it is set, the form refuses to close
        /// and ignores dropped files.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Set after a successful install and never reset in this form; it turns the install button
        /// into a close button and refuses further drops.
        /// </summary>
        private bool completed;

        /// <summary>
        /// Builds the layout and wires the handlers; a non-blank path is loaded in the Shown
        /// handler, so the load runs with the window already on screen.
        /// </summary>
        public AssistantForm(string path)
        {
            Text = "LANDAREN · Signatur einrichten";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new System.Drawing.Size(660, 470);
            MinimumSize = new System.Drawing.Size(610, 440);
            Font = new System.Drawing.Font("Segoe UI", 11F);
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = System.Drawing.Color.FromArgb(248, 249, 251);

            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 5,
                Padding = new Padding(26)
            };
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // The message row takes all remaining height so the text box grows with the window,
            // while the other four rows size to their content.
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            stage.Text = "1  Datei öffnen     ›     2  Einrichten     ›     3  Prüfen";
            stage.AutoSize = true;
            stage.ForeColor = System.Drawing.Color.FromArgb(87, 95, 106);
            stage.Margin = new Padding(0, 0, 0, 14);

            title.Text = "Ihre Outlook-Signatur";
            title.AutoSize = true;
            title.Font = new System.Drawing.Font(Font.FontFamily, 20F, System.Drawing.FontStyle.Bold);
            title.Margin = new Padding(0, 0, 0, 18);

            message.Multiline = true;
            message.ReadOnly = true;
            message.BorderStyle = BorderStyle.None;
            // Matching the form colour and hiding the border makes the read-only text box look
            // like plain text while it keeps scrolling.
            message.BackColor = BackColor;
            message.Dock = DockStyle.Fill;
            message.ScrollBars = ScrollBars.Vertical;
            message.Text = "Öffnen Sie Ihre persönliche Signaturdatei aus dem Generator. Sie erkennen die Datei an der Endung .awosignatur.\r\n\r\nSie müssen nichts entpacken. Ihre bisherigen Outlook-Signaturen bleiben erhalten.";

            choose.Text = "Signaturdatei öffnen …";
            choose.AutoSize = true;
            choose.MinimumSize = new System.Drawing.Size(220, 44);
            choose.Anchor = AnchorStyles.Left;
            choose.Click += delegate
            {
                using (var dialog = new OpenFileDialog())
                {
                    dialog.Filter = "LANDAREN-Signatur (*.awosignatur)|*.awosignatur";
                    dialog.Title = "Ihre persönliche Signatur auswählen";
                    dialog.CheckFileExists = true;
                    // Cancelling the dialog leaves the current profile and text unchanged.
                    if (dialog.ShowDialog(this) == DialogResult.OK) LoadProfile(dialog.FileName);
                }
            };

            // RightToLeft flow puts the first control added, install, at the right edge, followed
            // leftwards by close, the log link and the copy button.
            var actions = new FlowLayoutPanel
            {
                AutoSize = true,
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = true,
                Margin = new Padding(0, 18, 0, 0)
            };

            install.Text = "Als Standardsignatur verwenden";
            install.AutoSize = true;
            install.MinimumSize = new System.Drawing.Size(280, 46);
            // Stays disabled until LoadProfile succeeds.
            install.Enabled = false;
            install.BackColor = System.Drawing.Color.FromArgb(184, 0, 25);
            install.ForeColor = System.Drawing.Color.White;
            install.FlatStyle = FlatStyle.Flat;
            close.Text = "Schließen";
            close.AutoSize = true;
            close.MinimumSize = new System.Drawing.Size(100, 46);
            close.Click += delegate { Close(); };
            // After completion the same button reads Fertig and closes the form instead of
            // starting another install.
            install.Click += delegate
            {
                if (completed) Close();
                else BeginInstall();
            };
            copyDetails.Text = "Details kopieren";
            copyDetails.AutoSize = true;
            copyDetails.MinimumSize = new System.Drawing.Size(170, 44);
            copyDetails.Visible = false;
            copyDetails.Click += delegate
            {
                // Clipboard errors are only logged, so a failed copy leaves the error screen as it
                // is.
                try { Clipboard.SetText(failureDetails); }
                catch (Exception error) { Log.Error("Details konnten nicht kopiert werden", error); }
            };
            logLink.AutoSize = true;
            logLink.Visible = false;
            logLink.LinkBehavior = LinkBehavior.HoverUnderline;
            logLink.Click += delegate { OpenLog(); };
            actions.Controls.Add(install);
            actions.Controls.Add(close);
            actions.Controls.Add(logLink);
            actions.Controls.Add(copyDetails);

            layout.Controls.Add(stage, 0, 0);
            layout.Controls.Add(title, 0, 1);
            layout.Controls.Add(message, 0, 2);
            layout.Controls.Add(choose, 0, 3);
            layout.Controls.Add(actions, 0, 4);
            Controls.Add(layout);
            // Enter and Escape map to the install and close buttons.
            AcceptButton = install;
            CancelButton = close;
            // Cancelling the close while busy keeps the form, which is the Invoke target, alive
            // until the worker reports back.
            FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                if (busy) e.Cancel = true;
            };

            AllowDrop = true;
            DragEnter += delegate(object sender, DragEventArgs e)
            {
                // The copy effect is set only for file drops while idle and not completed;
                // otherwise the effect stays None and the drop is refused.
                if (!busy && !completed && e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy;
            };
            DragDrop += delegate(object sender, DragEventArgs e)
            {
                string[] files = e.Data.GetData(DataFormats.FileDrop) as string[];
                // Exactly one file is accepted; dropping several files at once is ignored.
                if (!busy && !completed && files != null && files.Length == 1) LoadProfile(files[0]);
            };

            if (!string.IsNullOrWhiteSpace(path))
                Shown += delegate { LoadProfile(path); };
        }

        /// <summary>
        /// Reads the file through Plan.Read and switches the form to the ready state; the name
        /// falls back from displayName to name, and a missing email shows a hint to check the
        /// generator preview instead.
        /// </summary>
        private void LoadProfile(string path)
        {
            try
            {
                profile = Plan.Read(path);
                Log.Info("Signaturdatei geladen: " + path + " (Bilder: " + profile.images.Length + ")");
                title.Text = "Bereit für die Einrichtung";
                message.Text = "Für: " + (profile.displayName ?? profile.name) + "\r\n"
                             + "E-Mail: " + (profile.email ?? "siehe Vorschau im Generator") + "\r\n\r\n"
                             + "Bitte schließen Sie Outlook.\r\n\r\n"
                             + "Mit einem Klick wird Ihre Signatur mit " + profile.images.Length + " Bildern gespeichert und für neue E-Mails und Antworten ausgewählt.\r\n\r\n"
                             + "Ihre bisherigen Signaturen bleiben erhalten.";
                choose.Text = "Andere Datei auswählen …";
                install.Enabled = true;
                stage.Text = "Datei geöffnet     ›     2  Einrichten     ›     3  Prüfen";
            }
            catch (Exception error)
            {
                Log.Error("Signaturdatei konnte nicht geöffnet werden: " + path, error);
                // A failed read discards any earlier profile, so an older file cannot be installed
                // after a newer one failed to open.
                profile = null;
                install.Enabled = false;
                message.Text = "Die Datei konnte nicht geöffnet werden.\r\n\r\n" + error.Message;
            }
        }
        /// <summary>
        /// Opens the log file with its associated program through the shell; failures are only
        /// logged.
        /// </summary>
        private void OpenLog()
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = Log.FilePath, UseShellExecute = true });
            }
            catch (Exception error)
            {
                Log.Error("Protokoll konnte nicht geöffnet werden", error);
            }
        }

        /// <summary>
        /// Locks the UI, then runs the installer on a background thread that reports back with
        /// Invoke; it returns at once when nothing is loaded or an install is already running.
        /// </summary>
        private void BeginInstall()
        {
            if (profile == null || busy) return;
            busy = true;
            install.Enabled = false;
            choose.Enabled = false;
            close.Enabled = false;
            UseWaitCursor = true;
            title.Text = "Ihre Signatur wird eingerichtet";
            message.Text = "Bitte warten Sie einen Moment. Das Fenster bleibt geöffnet.";

            // The worker captures this local rather than reading the field.
            var selected = profile;
            var worker = new System.Threading.Thread(delegate()
            {
                try
                {
                    InstallResult result = OfficeInstaller.Install(selected);
                    // Invoke blocks the worker until the update has run on the form's thread,
                    // which is the only thread that may touch the controls.
                    Invoke(new Action(delegate
                    {
                        completed = true;
                        title.Text = "Gespeichert – bitte in Outlook prüfen";
                        stage.Text = "Datei geöffnet     ›     Eingerichtet     ›     3  Prüfen";
                        message.Text = "Ihre neue Signatur heißt: " + result.Name + "\r\n\r\n"
                                     + "Öffnen Sie Outlook wieder. Prüfen Sie eine neue E-Mail und eine Antwort: Sind Ihre Signatur und alle Bilder sichtbar?\r\n\r\n"
                                     + "Falls die automatische Auswahl fehlt: Datei → Optionen → E-Mail → Signaturen. Wählen Sie die neue LANDAREN-Signatur für Ihr E-Mail-Konto bei neuen Nachrichten und Antworten.\r\n\r\n"
                                     + "Es wurde keine E-Mail verschickt.";
                        choose.Visible = false;
                        install.Text = "Fertig";
                        FinishBusy();
                    }));
                }
                catch (Exception error)
                {
                    // Built on the worker before Invoke; it combines the Log.Describe text with
                    // the log path, so the copied details say where the log is.
                    failureDetails = Log.Describe(error) + "\r\n\r\nProtokolldatei: " + Log.FilePath;
                    Invoke(new Action(delegate
                    {
                        title.Text = "Die Einrichtung braucht Ihre Hilfe";
                        message.Text = failureDetails + "\r\n\r\nWenn die Meldung bestehen bleibt, wenden Sie sich bitte mit diesem Wortlaut an Ihre IT.";
                        logLink.Text = "Protokoll öffnen";
                        logLink.Visible = true;
                        copyDetails.Visible = true;
                        FinishBusy();
                    }));
                }
            });
            // As a background thread it does not keep the process alive by itself; the apartment
            // state must be set before Start, because it cannot be changed once the thread runs.
            worker.IsBackground = true;
            worker.SetApartmentState(System.Threading.ApartmentState.STA);
            worker.Start();
        }

        /// <summary>
        /// Re-enables the three buttons and the cursor after either outcome, so after a failure the
        /// user can retry or pick another file.
        /// </summary>
        private void FinishBusy()
        {
            busy = false;
            install.Enabled = true;
            choose.Enabled = true;
            close.Enabled = true;
            UseWaitCursor = false;
        }
    }

    public static class Program
    {
        [System.Runtime.InteropServices.DllImport("shell32.dll", EntryPoint = "SHChangeNotify")]
        private static extern void SHChangeNotify(uint eventId, uint flags, IntPtr item1, IntPtr item2);

        /// <summary>
        /// Returns 0 on success and 1 after any exception. The mode depends on the exact argument
        /// count: three arguments with --validate, one with --register, and otherwise the GUI,
        /// where a single argument is taken as the file to open and two arguments open it empty.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            Log.Info("Start LANDAREN-Signaturassistent (Argumente: " + (args.Length == 0 ? "keine" : String.Join(" ", args)) + "; .NET " + Environment.Version + "; " + Environment.OSVersion.VersionString + ")");
            try
            {
                if (args.Length == 3 && args[0] == "--validate")
                {
                    var candidate = Plan.Read(args[1]);
                    Log.Info("Validierung erfolgreich: " + args[1] + " (Bilder: " + candidate.images.Length + ")");
                    // UTF-8 without a byte order mark, so the output file begins directly with
                    // VALID.
                    System.IO.File.WriteAllText(args[2], "VALID; embedded images=" + candidate.images.Length, new System.Text.UTF8Encoding(false));
                    return 0;
                }
                if (args.Length == 1 && args[0] == "--register")
                {
                    RegisterFileType();
                    Log.Info("Dateiendung registriert");
                    return 0;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Unhandled exceptions on the UI thread are logged and shown, and the form keeps
                // running.
                Application.ThreadException += delegate(object sender, System.Threading.ThreadExceptionEventArgs e)
                {
                    Log.Error("Fehler in der Oberfläche", e.Exception);
                    MessageBox.Show(e.Exception.Message, "LANDAREN Signatur", MessageBoxButtons.OK, MessageBoxIcon.Error);
                };
                Application.Run(new AssistantForm(args.Length == 1 ? args[0] : null));
                return 0;
            }
            catch (Exception error)
            {
                Log.Error("Programm-Fehler", error);
                // In validate mode the error goes into the output file instead of a message box,
                // so no dialog appears.
                if (args.Length == 3 && args[0] == "--validate")
                    System.IO.File.WriteAllText(args[2], "INVALID: " + error.Message, new System.Text.UTF8Encoding(false));
                else
                    MessageBox.Show(error.Message, "LANDAREN Signatur", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }

        /// <summary>
        /// Writes a per-user association: a ProgID with a display name, an open command that passes
        /// the file as the single argument Main expects, and the extension pointing at that ProgID.
        /// </summary>
        private static void RegisterFileType()
        {
            using (var existing = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Classes\.awosignatur"))
            {
                string current = existing == null ? null : existing.GetValue("") as string;
                // An unset or empty default, or one already naming this ProgID, passes; any other
                // owner stops the method before anything is written, and Main turns the exception
                // into exit code 1.
                if (!String.IsNullOrEmpty(current) && current != "LANDAREN.SignatureProfile")
                    throw new Exception("Die Dateiendung ist bereits einem anderen Programm zugeordnet. Bitte die IT hinzuziehen.");
            }
            string executable = Application.ExecutablePath;
            using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Classes\LANDAREN.SignatureProfile"))
                key.SetValue("", "LANDAREN-Signatur");
            using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Classes\LANDAREN.SignatureProfile\shell\open\command"))
                key.SetValue("", "\"" + executable + "\" \"%1\"");
            using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Classes\.awosignatur"))
                key.SetValue("", "LANDAREN.SignatureProfile");
            // Notifies the shell through SHChangeNotify after all registry writes are done.
            SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
        }
    }
}
