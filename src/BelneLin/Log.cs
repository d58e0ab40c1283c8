/*
 * Appends timestamped diagnostic lines to a log file under the user's local application data
 * folder, serialising writes through a lock. Write swallows every failure, so logging calls never
 * throw. The first entry of a process is preceded by a session header, the file is moved aside
 * once it passes the size limit, and consecutive messages with the same text are counted instead
 * of written again. Describe renders exceptions as text with a hint for some COM error codes and
 * up to three stack frames.
 */
using System;
using System.IO;
using System.Text;

namespace BelneLin
{
    /// <summary>
    /// Diagnose-Protokoll unter %LOCALAPPDATA%\LANDAREN\Signaturassistent\log.txt.
    /// Ab 512 KB wird die Datei nach log-alt.txt verschoben.
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// 524,288 bytes; checked before each write, so the file can exceed it by one entry.
        /// </summary>
        private const int MaxBytes = 512 * 1024;
        private static readonly object Gate = new object();
        /// <summary>
        /// The first eight hex digits of a GUID, written in the header to tell process runs apart.
        /// </summary>
        private static readonly string Session = Guid.NewGuid().ToString("N").Substring(0, 8);
        private static int attempts;
        private static string lastLevel, lastText;
        /// <summary>
        /// Zero until the first write; afterwards the number of times lastText has occurred in a
        /// row.
        /// </summary>
        private static int lastRepeat;
        private static bool headerWritten;

        public static string FilePath
        {
            get
            {
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANDAREN", "Signaturassistent");
                // Created on every access so appends never fail on a missing folder.
                Directory.CreateDirectory(folder);
                return Path.Combine(folder, "log.txt");
            }
        }

        /// <summary>Hierhin wird das zu groß gewordene Protokoll verschoben.</summary>
        public static string RotatedPath
        {
            get { return Path.Combine(Path.GetDirectoryName(FilePath), "log-alt.txt"); }
        }

        /// <summary>Zählt die Versuche und protokolliert den Beginn.</summary>
        public static int BeginAttempt(string label)
        {
            // Attempt numbers start at 1 for each process.
            attempts++;
            Info("Versuch " + attempts + ": " + label);
            return attempts;
        }

        public static void Info(string text) { Write("INFO", text, null); }
        public static void Warn(string text) { Write("WARN", text, null); }
        public static void Error(string text, Exception error) { Write("FEHLER", text, error); }

        private static void Write(string level, string text, Exception error)
        {
            try
            {
                lock (Gate)
                {
                    // Repeats are detected by text only, ignoring level, and return before
                    // rotation or writing. Example: the same text three times writes once and
                    // leaves lastRepeat at 3.
                    if (lastRepeat > 0 && lastText == text) { lastRepeat++; return; }
                    var target = FilePath;
                    try
                    {
                        var info = new FileInfo(target);
                        // File.Delete does not throw on a missing file, and removing the old
                        // rotated file first lets MoveTo succeed; rotation errors are ignored and
                        // the entry still goes to log.txt.
                        if (info.Exists && info.Length > MaxBytes)
                        {
                            File.Delete(RotatedPath);
                            info.MoveTo(RotatedPath);
                        }
                    }
                    catch { }
                    var header = "";
                    if (!headerWritten)
                    {
                        // Written once per process, before its first entry.
                        header = "──── Start · Sitzung " + Session + " · .NET " + Environment.Version + " · " + Environment.OSVersion.VersionString + " ────\r\n";
                        headerWritten = true;
                    }
                    var note = "";
                    // Continuing the example: when a different text arrives, this note reports the
                    // count 3 ahead of the new entry, under the previous message's level.
                    if (lastRepeat > 1) note = (lastLevel ?? level) + "  [Drossel] vorherige Meldung wiederholte sich " + lastRepeat + "x\r\n";
                    var entry = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level + "  " + text;
                    if (error != null) entry += "\r\n  " + Describe(error);
                    File.AppendAllText(target, header + note + entry + "\r\n", new UTF8Encoding(false));
                    // Resetting to 1 makes the next identical text start a new count.
                    lastLevel = level; lastText = text; lastRepeat = 1;
                }
            }
            catch { }
        }

        public static string Describe(Exception error)
        {
            // Null yields an empty string, so callers can append the result unconditionally.
            if (error == null) return "";
            var text = error.GetType().Name + ": " + error.Message;
            var comError = error as System.Runtime.InteropServices.COMException;
            if (comError != null)
            {
                string hint = null;
                // ErrorCode is a signed int; the cast lets the hex constants above int.MaxValue
                // match. Unlisted codes get no hint.
                switch ((uint)comError.ErrorCode)
                {
                    case 0x80010105: hint = "Office meldet Überlastung – den Versuch erneut ausführen."; break;
                    case 0x80010114: hint = "Word oder Outlook wurde im Hintergrund unerwartet beendet."; break;
                    case 0x80010001: hint = "Office hat den Aufruf abgelehnt – bitte die IT hinzuziehen."; break;
                    case 0x800401E3: hint = "Office-Automatisierung nicht verfügbar (Outlook/Word startet nicht)."; break;
                }
                if (hint != null) text += "\r\n  Ursache: " + hint;
            }
            // Bis zu drei Stellen nennen; die Stellen der Laufzeit bringen
            // nichts und machen das Protokoll unübersichtlich.
            if (error.StackTrace != null)
            {
                var frames = new System.Collections.Generic.List<string>();
                // Splits on both CRLF and LF line endings and drops empty lines.
                foreach (var line in error.StackTrace.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var trimmed = line.Trim();
                    // Filters are plain substring checks, so any frame whose text contains one of
                    // these names is skipped.
                    if (trimmed.IndexOf("CallSite.Target", StringComparison.Ordinal) >= 0) continue;
                    if (trimmed.IndexOf("CallSiteBinder", StringComparison.Ordinal) >= 0) continue;
                    if (trimmed.IndexOf("WeakReference", StringComparison.Ordinal) >= 0) continue;
                    if (trimmed.IndexOf("System.Dynamic", StringComparison.Ordinal) >= 0) continue;
                    if (trimmed.IndexOf("System.Runtime.CompilerServices", StringComparison.Ordinal) >= 0) continue;
                    frames.Add("  bei " + trimmed);
                    // Stops after three kept frames.
                    if (frames.Count == 3) break;
                }
                foreach (var frame in frames) text += "\r\n" + frame;
            }
            return text;
        }
    }
}
