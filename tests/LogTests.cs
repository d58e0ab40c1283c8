/*
 * Checks the logger's file handling and error text. The log rotates once it passes 512 KiB,
 * repeated messages fold into one line plus a count note, and Describe formats a COM error thrown
 * from deep recursion. The tests write to the real log path.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Xunit;

namespace BelneLin.Tests
{
    public class LogTests
    {
        [Fact]
        public void RotatesPast512Kilobytes()
        {
            // One byte over 512 * 1024 forces a rotation on the next write. The old content must
            // land whole in the rotated file, and the fresh file holds little more than the new
            // line.
            File.WriteAllText(Log.FilePath, new string('x', 512 * 1024 + 1));
            var text = "nach der Drehung " + Guid.NewGuid();
            Log.Info(text);
            Assert.Equal(512 * 1024 + 1, new FileInfo(Log.RotatedPath).Length);
            Assert.Contains(text, File.ReadAllText(Log.FilePath));
            Assert.True(new FileInfo(Log.FilePath).Length < 1024);
        }

        [Fact]
        public void FoldsRepeatsAndNotesTheirCount()
        {
            var text = "Wiederholung " + Guid.NewGuid();
            for (int i = 0; i < 3; i++) Log.Warn(text);
            Log.Info("danach");
            var log = File.ReadAllText(Log.FilePath);
            Assert.Single(Regex.Matches(log, text));
            Assert.Contains(text + "\r\nWARN  [Drossel] vorherige Meldung wiederholte sich 3x\r\n", log);
        }

        static void Throw(int depth)
        {
            if (depth > 0) { Throw(depth - 1); return; }
            // Passing the code through dynamic routes the ThrowCom call through the runtime
            // binder, whose frames Describe must leave out of the three stack lines.
            dynamic code = unchecked((int)0x80010114);
            ThrowCom(code);
        }

        static void ThrowCom(int code) { throw new COMException("Der Server hat einen Fehler ausgelöst.", code); }

        [Fact]
        public void DescribeGivesHintAndThreeStackLinesWithoutBinderFrames()
        {
            var error = Assert.Throws<COMException>(() => Throw(5));
            var lines = Log.Describe(error).Split(new[] { "\r\n" }, StringSplitOptions.None);
            Assert.Equal("  Ursache: Word oder Outlook wurde im Hintergrund unerwartet beendet.", lines[1]);
            Assert.Equal(3, lines.Count(l => l.StartsWith("  bei ")));
            Assert.Contains("ThrowCom", lines[2]);
            Assert.Contains("Throw", lines[3]);
        }
    }
}
