using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace CardFormatter.Tests
{
    // Tests that change the current folder run one at a time.
    [CollectionDefinition("CardFolder", DisableParallelization = true)]
    public class CardFolderCollection
    {
    }

    // A temporary current folder holding the card of drive X: as the stand-ins see it: an 80 MB
    // sparse image named \\.\X:, with card.img linked to it for mtools, which reads backslashes
    // as escapes.
    public sealed class CardFolder : IDisposable
    {
        private readonly string oldDir = Environment.CurrentDirectory;
        private readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public CardFolder()
        {
            Directory.CreateDirectory(dir);
            Environment.CurrentDirectory = dir;
            using (FileStream image = new FileStream(@"\\.\X:", FileMode.CreateNew))
            {
                image.SetLength(80L << 20);
            }
            Run("ln", @"-s '\\.\X:' card.img");
        }

        // Runs a tool of this machine on the card and returns what it printed.
        public static string Run(string file, string args)
        {
            ProcessStartInfo start = new ProcessStartInfo(file, args);
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            using (Process proc = Process.Start(start))
            {
                string output = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit();
                Assert.True(proc.ExitCode == 0, file + " " + args + " failed");
                return output;
            }
        }

        public byte[] Read(long offset, int count)
        {
            byte[] data = new byte[count];
            using (FileStream image = File.OpenRead("card.img"))
            {
                image.Seek(offset, SeekOrigin.Begin);
                image.Read(data, 0, count);
            }
            return data;
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = oldDir;
            Directory.Delete(dir, true);
        }
    }
}
