// Stands in for WG.azure, the licence server's Azure file-share client: it never touches the network and always refuses (no file exists, downloads give "", uploads and deletes do nothing).
using Azure.Storage.Files.Shares;

namespace WG.azure
{
    public class WG_Azure
    {
        public ShareDirectoryClient RootDir { get; }
        public ShareDirectoryClient UsersDir { get; }
        public ShareDirectoryClient Unregistered_UsersDir { get; }
        public ShareDirectoryClient ControlDir { get; }

        public static void FileClient(ShareDirectoryClient dir, string fileName, out ShareFileClient client, out bool exists)
        {
            client = null;
            exists = false;
        }

        public static void DownloadFile(ShareDirectoryClient dir, string fileName, out string content)
        {
            content = "";
        }

        public static void UploadFile(ShareDirectoryClient dir, string fileName, string content, bool overwrite)
        {
        }

        public static void DeleteFile(ShareDirectoryClient dir, string fileName)
        {
        }
    }
}
