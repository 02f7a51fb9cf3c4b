namespace MSSQLLoader
{
    /// <summary>
    /// A file for FileDownloader: the URL to fetch and the local file name to save it under.
    /// </summary>
    public class FileInfo
    {
        public FileInfo(string pPath, string pName)
        {
            Path = pPath;
            Name = pName;
        }

        public string Path { get; private set; }

        public string Name { get; private set; }
    }
}
