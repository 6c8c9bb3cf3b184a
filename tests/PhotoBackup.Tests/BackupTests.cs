using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace FotoFly.PhotoBackup.Tests
{
    /// <summary>
    /// Starts the built Backup.exe under Mono, as ConsoleArgs parses only once in a process.
    /// </summary>
    public class BackupTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own folder under the temp path, so parallel tests never
        /// share source or backup files.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "PhotoBackupTests", Guid.NewGuid().ToString("N"));
        private readonly string source;
        private readonly string backup;

        public BackupTests()
        {
            source = Directory.CreateDirectory(Path.Combine(root, "source")).FullName;
            backup = Directory.CreateDirectory(Path.Combine(root, "backup")).FullName;
        }

        public void Dispose()
        {
            // Recursive delete, because every run leaves dated folders and logs behind.
            Directory.Delete(root, true);
        }

        private string Run(params string[] args)
        {
            // Every argument is wrapped in double quotes so paths with spaces stay one argument;
            // Backup.exe must sit beside the test assembly.
            ProcessStartInfo start = new ProcessStartInfo("mono",
                "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Backup.exe") + "\" \"" + String.Join("\" \"", args) + "\"");
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            // Lets Mono ignore case and backslash differences in paths.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process process = Process.Start(start))
            {
                // Output is read to the end before waiting, so a full pipe cannot block the child
                // process.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        private string Dated(string type)
        {
            // The name is the local day as yyyyMMdd, then " - " and the type; the run and this
            // check must fall on the same day.
            return Path.Combine(backup, DateTime.Now.ToString("yyyyMMdd") + " - " + type);
        }

        private string Write(string relativeName, string text)
        {
            string fileName = Path.Combine(source, relativeName);
            Directory.CreateDirectory(Path.GetDirectoryName(fileName));
            File.WriteAllText(fileName, text);
            return fileName;
        }

        private static string[] RelativeFiles(string folder)
        {
            return Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
                .Select(f => f.Substring(folder.Length + 1).Replace('\\', '/')).OrderBy(f => f).ToArray();
        }

        [Fact]
        public void FullCopiesEveryPhotoWithItsFolders()
        {
            string[] photos = { "2010/Trip/b.jpg", "2010/a.jpeg", "top.jpg" };
            foreach (string photo in photos)
            {
                Write(photo, "photo " + photo);
            }
            // This is not a photo, so it must not appear in the backup.
            Write("2010/notes.txt", "not a photo");

            Run("-source:" + source, "-backup:" + backup, "-type:Full");

            string dated = Dated("Full");
            Assert.Equal(photos.Concat(new[] { "PhotoBackup.log" }).OrderBy(f => f), RelativeFiles(dated));
            string log = File.ReadAllText(Path.Combine(dated, "PhotoBackup.log"));
            foreach (string photo in photos)
            {
                Assert.Equal("photo " + photo, File.ReadAllText(Path.Combine(dated, photo)));
                Assert.Contains(Path.GetFileName(photo), log);
            }
        }

        [Fact]
        public void IncrementalCopiesChangedNewAndDeletedPhotos()
        {
            string changed = Write("changed.jpg", "old");
            Write("same.jpg", "same");
            string deleted = Write("deleted.jpg", "deleted");
            Run("-source:" + source, "-backup:" + backup, "-type:Full");

            File.WriteAllText(changed, "new");
            // The write time moves an hour ahead so the change is seen even if both writes land in
            // the same timestamp tick.
            File.SetLastWriteTimeUtc(changed, DateTime.UtcNow.AddHours(1));
            Write("added.jpg", "added");
            File.Delete(deleted);
            Run("-source:" + source, "-backup:" + backup, "-previousbackup:" + Dated("Full"), "-type:Incremental");

            string dated = Dated("Incremental");
            // A deleted photo still gets an entry in the incremental folder, and new files are
            // logged as Modified.
            Assert.Equal(new[] { "PhotoBackup.log", "added.jpg", "changed.jpg", "deleted.jpg" }.OrderBy(f => f), RelativeFiles(dated));
            Assert.Equal("new", File.ReadAllText(Path.Combine(dated, "changed.jpg")));
            string log = File.ReadAllText(Path.Combine(dated, "PhotoBackup.log"));
            Assert.Contains("changed.jpg (Modified)", log);
            Assert.Contains("added.jpg (Modified)", log);
            Assert.Contains("deleted.jpg (Deleted)", log);
        }

        /// <summary>
        /// Builds a JPEG segment: 0xFF, the marker, then a big-endian length that counts its own
        /// two bytes; "first" gives 7, i.e. 00 07.
        /// </summary>
        private static byte[] Segment(byte marker, string text)
        {
            int length = text.Length + 2;
            return new byte[] { 0xFF, marker, (byte)(length >> 8), (byte)length }.Concat(Encoding.ASCII.GetBytes(text)).ToArray();
        }

        private static bool Holds(byte[] file, byte[] segment)
        {
            // The segment must not be longer than the file, or the range count goes negative.
            return Enumerable.Range(0, file.Length - segment.Length + 1).Any(i => file.Skip(i).Take(segment.Length).SequenceEqual(segment));
        }

        [Fact]
        public void MetadataWritesThumbnailsWithThePhotosSegments()
        {
            byte[] image;
            using (Bitmap bitmap = new Bitmap(300, 200))
            using (MemoryStream stream = new MemoryStream())
            {
                Graphics.FromImage(bitmap).FillEllipse(Brushes.Orange, 20, 20, 260, 160);
                bitmap.Save(stream, ImageFormat.Jpeg);
                image = stream.ToArray();
            }
            byte[] xmp = Segment(0xE1, "http://ns.adobe.com/xap/1.0/\0<x:xmpmeta/>");
            string photo = Path.Combine(source, "photo.jpg");
            Action<string> writePhoto = comment =>
                File.WriteAllBytes(photo, image.Take(2).Concat(xmp).Concat(Segment(0xFE, comment)).Concat(image.Skip(2)).ToArray());
            writePhoto("first");
            Write("notes.jpg", "not a photo");

            Run("-source:" + source, "-backup:" + backup, "-type:Metadata");

            string thumbnail = Path.Combine(Dated("Metadata"), "photo.jpg");
            byte[] written = File.ReadAllBytes(thumbnail);
            using (Image loaded = Image.FromStream(new MemoryStream(written)))
            {
                Assert.True(loaded.Width * loaded.Height < 300 * 200);
            }
            Assert.True(Holds(written, xmp));
            Assert.True(Holds(written, Segment(0xFE, "first")));
            string log = File.ReadAllText(Path.Combine(Dated("Metadata"), "PhotoBackup.log"));
            // A file that is not a real JPEG is logged as FAILED rather than stopping the run.
            Assert.Contains(log.Split('\n'), line => line.Contains("FAILED") && line.Contains("notes.jpg"));

            writePhoto("second");
            // The second run on the same day overwrites the thumbnail in the same folder.
            Run("-source:" + source, "-backup:" + backup, "-type:Metadata");

            written = File.ReadAllBytes(thumbnail);
            Assert.True(Holds(written, Segment(0xFE, "second")));
            Assert.False(Holds(written, Segment(0xFE, "first")));
        }

        [Fact]
        public void WrongTypePrintsUsageAndBacksUpNothing()
        {
            Write("top.jpg", "photo");

            // The type is matched case-sensitively, so "full" is rejected.
            string output = Run("-source:" + source, "-backup:" + backup, "-type:full");

            Assert.Contains("Usage: Backup.exe", output);
            Assert.Empty(Directory.GetFileSystemEntries(backup));
        }
    }
}
