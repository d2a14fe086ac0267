/*
 * Runs the Windows format.com tool on the given drive with a FAT file system, a fixed volume label
 * and 16K clusters. It forces a dismount with /X and waits for the tool to finish.
 */
using System;
using System.Diagnostics;

namespace CardFormatter
{
    public class FormatAsFat
    {
        public string volLbl = "NRG_FAT_A";

        public bool Format(string drive)
        {
            Boolean retVal = false;
            string cmdArgs = string.Format("{0} /FS:FAT /V:{1} /A:16K /X", drive, volLbl);

            ProcessStartInfo fmtStart = new ProcessStartInfo();
            fmtStart.FileName = @"C:\Windows\System32\format.com";
            fmtStart.Arguments = cmdArgs;
            fmtStart.WindowStyle = ProcessWindowStyle.Normal;

            Process fmtProc = new Process();
            fmtProc.StartInfo = fmtStart;

            retVal = fmtProc.Start();
            fmtProc.WaitForExit();

            // A failure is reported either as a process that did not start or as a nonzero exit
            // code.
            if (fmtProc.ExitCode != 0) { retVal = false; }

            fmtProc.Close();
            fmtProc.Dispose();

            return retVal;
        }
    }
}
