using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using HotFix;

namespace WELVANOCore.Util.NetWork
{
    /// <summary>
    /// Talks to the PC receiver at WELVANOConfig.IP:PORT over TCP. Each exchange is one connection:
    /// the client sends its message and closes its sending side, and the receiver answers with one
    /// flag. A file goes as START_FLAG with the remote name and the byte count on a line each, the
    /// bytes, then END_FLAG.
    /// </summary>
    public class Client
    {
        const int MaxTries = 3;

        readonly string _filePath;
        readonly string _remoteName;
        volatile float _progress;
        volatile bool _failed;

        public Client(string filePath, string remoteName)
        {
            _filePath = filePath;
            _remoteName = remoteName;
        }

        /// <summary>Runs from 0 to 1; exactly 1f once the receiver has the whole file.</summary>
        public float Progress => _progress;

        public bool Failed => _failed;

        /// <summary>True when the receiver answers the test flag; throws when it cannot connect.</summary>
        public bool TestSending()
        {
            return Exchange(stream => Write(stream, WELVANOConfig.TEST_FLAG)) == WELVANOConfig.SUCCEED_FLAG;
        }

        /// <summary>Sends the file, again when the receiver asks for it, a few times at most.</summary>
        internal void Send()
        {
            try
            {
                byte[] bytes = File.ReadAllBytes(_filePath);
                for (int i = 0; i < MaxTries; i++)
                {
                    string reply = Exchange(stream =>
                    {
                        Write(stream, WELVANOConfig.START_FLAG + _remoteName + "\n" + bytes.Length + "\n");
                        for (int sent = 0; sent < bytes.Length; sent += WELVANOConfig.BUFFER_SIZE)
                        {
                            int count = Math.Min(WELVANOConfig.BUFFER_SIZE, bytes.Length - sent);
                            stream.Write(bytes, sent, count);
                            _progress = 0.99f * (sent + count) / bytes.Length;
                        }
                        Write(stream, WELVANOConfig.END_FLAG);
                    });
                    if (reply == WELVANOConfig.SUCCEED_FLAG)
                    {
                        _progress = 1f;
                        return;
                    }
                    if (reply != WELVANOConfig.RESEND_FLAG)
                        break;
                }
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError("Send " + _filePath + " failed: " + e.Message);
            }
            _failed = true;
        }

        static string Exchange(Action<NetworkStream> send)
        {
            using (TcpClient tcp = new TcpClient(WELVANOConfig.IP, WELVANOConfig.PORT))
            using (NetworkStream stream = tcp.GetStream())
            {
                send(stream);
                tcp.Client.Shutdown(SocketShutdown.Send);
                return new StreamReader(stream, Encoding.UTF8).ReadToEnd();
            }
        }

        static void Write(Stream stream, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
