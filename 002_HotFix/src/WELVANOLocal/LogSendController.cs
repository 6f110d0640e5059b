using System.IO;
using System.Threading;
using WELVANOCore.Util.NetWork;

namespace WELVANOLocal
{
    public static class LogSendController
    {
        /// <summary>
        /// Starts sending the file to the local receiver on a worker thread; null when there is no
        /// such file.
        /// </summary>
        public static Client AddTaskToSend(string filePath, string remoteName)
        {
            if (!File.Exists(filePath))
                return null;

            Client client = new Client(filePath, remoteName);
            new Thread(client.Send) { IsBackground = true }.Start();
            return client;
        }
    }
}
