using System;

namespace ZdalneTelefony
{
    // PLACEHOLDER: replaced by the real client.
    public class SshResult { public string Stdout = ""; public string Stderr = ""; public int Code; }
    public static class SshClient
    {
        public static SshResult Run(VpsConnection conn, string command) { throw new NotImplementedException(); }
        public static SshResult UploadFile(VpsConnection conn, string localPath, string remotePath, int timeoutMs) { throw new NotImplementedException(); }
        public static string RemoteSha256(VpsConnection conn, string path, out string message) { throw new NotImplementedException(); }
        public static long RemoteFileSize(VpsConnection conn, string path, out string message) { throw new NotImplementedException(); }
    }
}
