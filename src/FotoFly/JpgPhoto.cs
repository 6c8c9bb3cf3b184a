namespace FotoFly
{
    /// <summary>
    /// A JPEG photo on disk, known by its file name; JpgPhotoTools reads the file itself.
    /// </summary>
	public class JpgPhoto
	{
        private string fileName;

        public JpgPhoto(string fileName)
		{
            this.fileName = fileName;
		}

        public string FileName
        {
            get { return fileName; }
        }
    }
}
