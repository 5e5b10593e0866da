// Stand-in for the panel's SDK (ModuleShared): download and unpacking helpers.
using System.IO.Compression;

namespace ModuleShared
{
    public static class Utilities
    {
        public static async Task<bool> DownloadFileWithProgressAsync(string url, string targetPath, RunningTask task)
        {
            try
            {
                using HttpClient client = new();
                byte[] data = await client.GetByteArrayAsync(url);
                await File.WriteAllBytesAsync(targetPath, data);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static Task ExtractZipArchiveAsync(string archivePath, string targetDirectory) =>
            Task.Run(() => ZipFile.ExtractToDirectory(archivePath, targetDirectory, true));
    }
}
