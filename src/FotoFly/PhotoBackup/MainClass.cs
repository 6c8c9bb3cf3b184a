/*
 * Copies the JPEG photos under a source folder into a new dated folder beneath a backup root. The
 * copies are either full copies, metadata backups made by JpgPhotoTools, or an incremental set.
 * The incremental set holds only files newer than a previous backup, plus the previous copies of
 * files since removed from the source. ProcessBackup builds the dated target path, then walks the
 * source root and every subfolder, passing each folder's path relative to the root to
 * ProcessDirectory, which picks the action per file by backup type. Paths are built by joining a
 * root ending in a backslash with a relative folder path that also ends in one, or is empty for
 * the root itself.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
    

namespace FotoFly.PhotoBackup
{
	public class MainClass
	{
        /// <summary>
        /// Chooses the per-file action in ProcessDirectory: Full copies each photo, Metadata stores
        /// only its metadata, and Incremental copies changed photos and keeps copies of deleted
        /// ones.
        /// </summary>
        public enum BackupTypes { Full, Incremental, Metadata }
		private BackupTypes backupType;
        private string sourceRoot;
		private string backupRoot;
        private string previousBackupRoot;
		/// <summary>
		/// File name patterns passed to Directory.GetFiles; the source scan and the deleted-file
		/// scan both use this same list.
		/// </summary>
		private List<string> extensionsToBackup = new List<string>();
        /// <summary>
        /// Holds the whole log so far; AddToLog rewrites the log file from it on every call.
        /// </summary>
        private StringBuilder log = new StringBuilder();
        

        public MainClass(string sourceRoot, string backupRoot, string previousBackupRoot, BackupTypes backupType)
		{
            extensionsToBackup.Add("*.jpg");
            extensionsToBackup.Add("*.jpeg");
            
            // Trimming and then adding one backslash gives each root exactly one trailing
            // separator, so both "C:\Photos" and "C:\Photos\" become "C:\Photos\", which the
            // Substring calls in ProcessBackup rely on to cut the root off.
            this.sourceRoot = sourceRoot.TrimEnd(new char[] { '\\' }) + "\\";
			this.backupRoot = backupRoot.TrimEnd(new char[] { '\\' }) + "\\";
            this.previousBackupRoot = previousBackupRoot.TrimEnd(new char[] { '\\' }) + "\\";

            this.backupType = backupType;
		}


		/// <summary>
		/// Meant to run once per instance: it extends backupRoot in place, so a second call would
		/// nest another dated folder inside the first.
		/// </summary>
		public void ProcessBackup()
		{
            // The target becomes a subfolder named by the current date in yyyyMMdd form, then " -
            // " and the type, so a Full run writes into "<backup>\<date> - Full\".
            backupRoot = backupRoot + DateTime.Now.ToString("yyyyMMdd") + " - " + backupType.ToString() + "\\";

            // The folder must exist before the first AddToLog, because that call writes
            // PhotoBackup.log into it.
            if (!Directory.Exists(backupRoot))
            {
                Directory.CreateDirectory(backupRoot);
            }

            AddToLog("Started:\t" + DateTime.Now);
            AddToLog("Type:\t\t" + backupType.ToString());
            AddToLog("Source:\t\t" + sourceRoot);
            AddToLog("Backup:\t\t" + backupRoot);
            if (backupType == BackupTypes.Incremental)
            {
                AddToLog("Previous:\t" + previousBackupRoot);
            }
            AddToLog("\n");

            // An empty relative path stands for the source root itself; GetDirectories below
            // supplies every nested folder at any depth.
            ProcessDirectory(String.Empty);
            foreach (string fullPath in Directory.GetDirectories(sourceRoot, "*.*", SearchOption.AllDirectories))
            {
                // Removing the root prefix turns "C:\Photos\2010\Trip" with root "C:\Photos\" into
                // "2010\Trip\".
                string pathFromRoot = fullPath.Substring(sourceRoot.Length).Trim(new char[] { '\\' }) + "\\";
                ProcessDirectory(pathFromRoot);
            }

            // Folders of the previous backup that are gone from the source get the Deleted pass too
            if (backupType == BackupTypes.Incremental)
            {
                foreach (string fullPath in Directory.GetDirectories(previousBackupRoot, "*.*", SearchOption.AllDirectories))
                {
                    string pathFromRoot = fullPath.Substring(previousBackupRoot.Length).Trim(new char[] { '\\' }) + "\\";
                    // Folders still present in the source were already handled by the loop above,
                    // so only removed ones are visited here.
                    if (!Directory.Exists(sourceRoot + pathFromRoot))
                    {
                        ProcessDirectory(pathFromRoot);
                    }
                }
            }

            AddToLog("\n");
            AddToLog("Finished: " + DateTime.Now);
		}

        /// <summary>
        /// Handles one folder given by its path relative to the roots; for Incremental runs it also
        /// looks for photos present in the previous backup but missing from the source.
        /// </summary>
        private void ProcessDirectory(string pathFromRoot)
        {
            AddToLog(sourceRoot + pathFromRoot);

            // A folder gone from the source has no photos of its own, only those of the Deleted pass
            foreach (string extension in Directory.Exists(sourceRoot + pathFromRoot) ? extensionsToBackup : new List<string>())
            {
                foreach (string fullPath in Directory.GetFiles(sourceRoot + pathFromRoot, extension))
                {
                    // Removing the folder prefix leaves only the file name, which is then
                    // re-joined to the source, previous or target root.
                    string file = fullPath.Replace(sourceRoot + pathFromRoot, String.Empty);

                    switch (backupType)
                    {
                        case BackupTypes.Metadata:
                            BackupMetadata(file, pathFromRoot, String.Empty);
                            break;

                        case BackupTypes.Full:
                            BackupFile(file, sourceRoot, pathFromRoot, String.Empty);
                            break;

                        case BackupTypes.Incremental:
                            FileInfo currentFile = new FileInfo(sourceRoot + pathFromRoot + file);
                            FileInfo previousFile = new FileInfo(previousBackupRoot + pathFromRoot + file);

                            // A previous copy that does not exist reports the earliest file time,
                            // so a photo added since the last backup also counts as newer and is
                            // copied, logged as Modified.
                            if (currentFile.LastWriteTimeUtc > previousFile.LastWriteTimeUtc)
                            {
                                // The copy is taken from the source, so the backup folder
                                // receives the current version of a new or modified file.
                                BackupFile(file, sourceRoot, pathFromRoot, "Modified");
                            }
                            break;
                    }
                }
            }

            // Photos kept in the previous backup for this folder whose names no longer exist in
            // the source are copied from the previous backup into the new one, so the incremental
            // set still holds them.
            if (backupType == BackupTypes.Incremental && Directory.Exists(previousBackupRoot + pathFromRoot))
            {
                foreach (string extension in extensionsToBackup)
                {
                    foreach (string fullPreviousPath in Directory.GetFiles(previousBackupRoot + pathFromRoot, extension))
                    {
                        string file = fullPreviousPath.Replace(previousBackupRoot + pathFromRoot, String.Empty);
                        if (!File.Exists(sourceRoot + pathFromRoot + file))
                        {
                            BackupFile(file, previousBackupRoot, pathFromRoot, "Deleted");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies folderRoot + pathFromRoot + fileName to the same relative place under the target,
        /// overwriting any existing file; an empty reason logs the bare file name, otherwise the
        /// reason follows in brackets.
        /// </summary>
        private void BackupFile(string fileName, string folderRoot, string pathFromRoot, string reason)
        {
            if (!Directory.Exists(backupRoot + pathFromRoot))
            {
                Directory.CreateDirectory(backupRoot + pathFromRoot);
            }

            try
            {
                File.Copy(folderRoot + pathFromRoot + fileName, backupRoot + pathFromRoot + fileName, true);

                if (String.IsNullOrEmpty(reason))
                {
                    AddToLog(" -" + fileName);
                }
                else
                {
                    AddToLog(" -" + fileName + " (" + reason + ")");
                }
            }
            catch
            {
                // A copy failure of any kind is only logged, so the run goes on with the next
                // file.
                if (String.IsNullOrEmpty(reason))
                {
                    AddToLog(" -FAILED " + fileName);
                }
                else
                {
                    AddToLog(" -FAILED " + fileName + " (" + reason + ")");
                }
            }
        }

        /// <summary>
        /// Reads the photo from the source root and passes it to JpgPhotoTools.CreateMetadataBackup
        /// with a target path named like the photo under the new backup folder; failures are logged
        /// and skipped as in BackupFile.
        /// </summary>
        private void BackupMetadata(string fileName, string pathFromRoot, string reason)
        {
            if (!Directory.Exists(backupRoot + pathFromRoot))
            {
                Directory.CreateDirectory(backupRoot + pathFromRoot);
            }

            try
            {
                JpgPhoto photo = new JpgPhoto(sourceRoot + pathFromRoot + fileName);
                JpgPhotoTools.CreateMetadataBackup(photo, backupRoot + pathFromRoot + fileName, false);

                if (String.IsNullOrEmpty(reason))
                {
                    AddToLog(" -" + fileName);
                }
                else
                {
                    AddToLog(" -" + fileName + " (" + reason + ")");
                }
            }
            catch
            {
                if (String.IsNullOrEmpty(reason))
                {
                    AddToLog(" -FAILED " + fileName);
                }
                else
                {
                    AddToLog(" -FAILED " + fileName + " (" + reason + ")");
                }
            }
        }

        private void AddToLog(string message)
        {
            Console.WriteLine(message);

            log.AppendLine(message);
            // The file is opened without append and the full log is written each time, so it holds
            // every message so far; the dated folder from ProcessBackup must already exist.
            using (StreamWriter backupLog = new StreamWriter(backupRoot + "PhotoBackup.log", false))
            {
                using (TextWriter writer = TextWriter.Synchronized(backupLog))
                {
                    writer.Write(log.ToString());
                }
            }
        }
    }
}
