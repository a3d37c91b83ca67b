/*
 * File operations the server uses: creating directories, taking a path's parent directory, writing
 * text, and checking for and deleting files.
 */
namespace MediaBrowser.Model.IO
{
    public interface IFileSystem
    {
        void CreateDirectory(string path);

        string GetDirectoryName(string path);

        void WriteAllText(string path, string text);

        bool FileExists(string path);

        void DeleteFile(string path);
    }
}
