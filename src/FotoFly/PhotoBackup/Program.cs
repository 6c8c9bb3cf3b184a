/*
 * Reads the command-line switches, checks that the named folders exist, and runs one backup with
 * MainClass only when every check passes. Switch names go through ConsoleArgs, which stores them
 * lower-cased, so -Source and -source match. Any missing switch, bad type or missing folder is
 * caught in one place, which prints the usage text and the exception and skips the run.
 */
using System;
using System.IO;
using System.Text;
using Solmero.Core;

namespace FotoFly.PhotoBackup
{
	public class Program
	{
		public static void Main(string[] args)
		{
            ConsoleArgs.Init(args);

            bool run = true;

            string sourceDirName = String.Empty;
            string backupDirName = String.Empty;
            string previousBackupDirName = String.Empty;
            MainClass.BackupTypes backupType = MainClass.BackupTypes.Full;
            
            try
            {
                sourceDirName = ConsoleArgs.Read<string>("source", true);
                backupDirName = ConsoleArgs.Read<string>("backup", true);
                // Enum.Parse is called without ignoreCase, so the type must be spelled Full,
                // Incremental or Metadata exactly; other text throws and lands in the usage
                // handler.
                backupType = (MainClass.BackupTypes)Enum.Parse(typeof(MainClass.BackupTypes), ConsoleArgs.Read<string>("type", true));

                if (!Directory.Exists(sourceDirName))
                {
                    throw new Exception("Source folder does not exist");
                }

                if (!Directory.Exists(backupDirName))
                {
                    throw new Exception("Backup folder does not exist");
                }

                if (backupType == MainClass.BackupTypes.Incremental)
                {
                    // Only Incremental needs a previous backup; for other types the empty string
                    // is passed on, and MainClass reads that root only in Incremental runs.
                    previousBackupDirName = ConsoleArgs.Read<string>("previousbackup", true);
                    if (!Directory.Exists(previousBackupDirName))
                    {
                        throw new Exception("Previous Backup folder does not exist");
                    }
                }
            }
            catch (Exception ex)
            {
                StringBuilder usage = new StringBuilder("\n\n");
                usage.Append("Usage: Backup.exe\n");
                usage.Append("\t-source:<DirectoryName>\n");
                usage.Append("\t-backup:<DirectoryName>\n");
                usage.Append("\t-previousbackup:<DirectoryName> (Mandatory if Incremental Backup)\n");
                usage.Append("\t-type:<Full\\Incremental\\Metadata>\n");
                Console.WriteLine(usage.ToString());
                Console.WriteLine();
                Console.WriteLine(ex.ToString());

                run = false;
            }

            // Run stays true only when the whole try block completed, so no folder is created or
            // logged after a failed check.
            if (run)
            {
                MainClass program = new MainClass(sourceDirName, backupDirName, previousBackupDirName, backupType);
                program.ProcessBackup();
            }
		}
	}
}
