/*
 * Lists the roots of ready removable drives whose file system is reported exactly as "FAT".
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace CardFormatter
{
    public class GetCandidateDrives
    {
        public static List<string> Load() 
        {
            List<string> list = new List<string>();
            DriveInfo[] allDrives = DriveInfo.GetDrives();

            foreach (DriveInfo d in allDrives)
            {
                // Checked first because DriveFormat throws on drives that are not ready.
                if (d.IsReady == true) 
                {
                    // Removable Drives are accessible
                    if ((d.DriveType == DriveType.Removable) &&
                       (d.DriveFormat.Equals("FAT")))
                    { list.Add(d.Name); }
                }
            }
            return list;
        }
    }
}
