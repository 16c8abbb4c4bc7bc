/*
 * Runs a TCP listener that takes HTTP-style requests, reads each one until the header and its
 * Content-Length body have arrived, and answers with a fixed JSON OK. It then takes the JSON
 * object out of the request text and raises ReceiveMsg with "idNum|name" when resultStatus is "1".
 * The constructor binds the socket and starts a background accept thread, and that thread hands
 * each accepted socket to the thread pool. For each connection, trace lines are collected in a
 * list, written through Log in a finally block, and then the socket is closed.
 */
using System;
using System.Collections.Generic;
using System.Text;

using System.Net.Sockets;
using System.Net;
using LitJson;
using System.Threading;

namespace FaceLoginFunc
{
    public class CheckFace
    {
        /// <summary>
        /// Static, so every instance shares one listening socket; a later constructor call replaces
        /// it for all accept loops.
        /// </summary>
        private static Socket serverSocket;

        /// <summary>
        /// The accept loop keeps running while this stays true.
        /// </summary>
        private bool isRun = true;

        public delegate void ParamEventArgs(string msg);
        /// <summary>
        /// Raised on a thread-pool thread with "idNum|name", so subscribers run off the
        /// constructing thread.
        /// </summary>
        public event ParamEventArgs ReceiveMsg;
        Thread listenThread;
        Thread receiveThread;
        public event Func<string, string, string> Handler = null;
        /// <summary>
        /// 构造函数 初始化
        /// </summary>
        /// <param name="_ipAddr">socket 监听地址</param>
        /// <param name="Port">socket 监听端口</param>
        public CheckFace(string _ipAddr,int  Port)
        {
            try
            {
                // An empty address falls back to the first address DNS gives for the local host;
                // if that lookup yields "", Parse throws.
                if (string.IsNullOrEmpty(_ipAddr)) { _ipAddr = getIPAddress(); }
                IPAddress ipAddress = System.Net.IPAddress.Parse(_ipAddr);

                serverSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                serverSocket.Bind(new IPEndPoint(ipAddress, Port));
                // Allows up to 5 pending connections in the queue before Accept takes them.
                serverSocket.Listen(5);

                //开启线程
                listenThread = new Thread(new ThreadStart(ListenClientConnect));
                // A background thread so the blocking Accept loop does not keep the process alive.
                listenThread.IsBackground = true;
                listenThread.Start();
            }
            catch
            {
                // Rethrows so the caller sees a parse or bind failure.
                throw;
            }
        }

        /// <summary>
        /// 监听客户端连接
        /// </summary>
        private void ListenClientConnect()
        {
            while (isRun)
            {
                try
                {
                    // Blocks until a client connects; any failure is logged and the loop tries
                    // again.
                    Socket clientSocket = serverSocket.Accept();

                    // Each connection gets its own pool work item, so slow clients do not block
                    // accepting.
                    ThreadPool.QueueUserWorkItem(new WaitCallback(ReceiveMessage), clientSocket);  //构建线程，执行ReceiveMessage方法
                }
                catch (Exception ex)
                {
                    Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
                }
            }
        }

        /// <summary>
        /// 接收客户端信息
        /// </summary>
        /// <param name="clientSocket"></param>
        private void ReceiveMessage(object clientSocket)
        {
            Socket myClientSocket = (Socket)clientSocket;
            var ltMsg = new List<string>();
            try
            {
                try
                {
                    // A 400 KB chunk buffer; each received chunk is appended to ms.
                    byte[] result = new byte[1024*400];
                    System.IO.MemoryStream ms = new System.IO.MemoryStream();
                    int len = 0;
                    int total = 0;
                    int contentLength = 0;
                    int head = -1;
                    ltMsg.Add("准备开始收数据:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff"));
                    do
                    {
                        //接收数据并判断是否接收完了
                        len = myClientSocket.Receive(result);
                        ltMsg.Add(string.Format("bytesRead:{0}, ", len)+DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff"));
                        string str = Encoding.UTF8.GetString(result, 0, len); //接收的数据转字符串
                        int ps = str.IndexOf("Content-Length:");
                        if (ps > 0)
                        {
                            // Skips the 15 characters of "Content-Length:" and keeps everything up
                            // to the CR, so "Content-Length: 27\r\n" gives " 27". TryParse accepts
                            // the leading space.
                            str = str.Substring(ps + 15).Split('\r')[0];
                            ltMsg.Add("s:"+str+", "+ DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff"));
                            int s = 0;
                            if (int.TryParse(str, out s))
                            {
                                contentLength = s;
                            }
                            ltMsg.Add(string.Format("len:{0}, ", contentLength) + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff"));
                        }
                        
                        ms.Write(result, 0, len);
                        total = total + len;
                        // Searches the whole accumulated buffer once per chunk until found, so a
                        // blank line split across two chunks is still found; head is a byte
                        // offset.
                        if (head < 0) { head = Encoding.ASCII.GetString(ms.GetBuffer(), 0, total).IndexOf("\r\n\r\n"); }
                    } while (len > 0 && (head < 0 || total - head - 4 < contentLength));
                    // GetBuffer can be longer than the data, so only the first total bytes are
                    // used below.
                    result = ms.GetBuffer();
                    ltMsg.Add(string.Format("读取结束,总长:{0}, ", total) + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff"));
                    var ipAddr = myClientSocket.RemoteEndPoint.ToString();
                    if (total > 0)
                    {
                        string str = Encoding.UTF8.GetString(result, 0, total); //接收的数据转字符串

                        //返回响应
                        var ret = "HTTP/1.1 200 OK\r\nContent-Type: text/json\r\nContent-Length: 27\r\n\r\n{\"message\":\"OK\",\"result\":0}";
                        myClientSocket.Send(Encoding.UTF8.GetBytes(ret)); //发信息给客户端
                        ltMsg.Add("发送响应报文," + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff"));
                        //获取验证结果
                        int start = str.IndexOf('{');
                        // The JSON runs from the first '{' to the last '}', which skips the HTTP
                        // header text.
                        int length = str.LastIndexOf('}') + 1 - start;
                        if (start < 0 || length < 0)
                        {
                            ltMsg.Add("接收报文格式错误:" + str);
                        }
                        str = str.Substring(start, length);
                        JsonData obj = JsonMapper.ToObject(str);
                        String data = obj["idNum"] + "|" + obj["name"];
                        // A request counts as verified only when resultStatus, trimmed, equals
                        // "1".
                        if (obj["resultStatus"].ToString().Trim() == "1")
                        {
                            ltMsg.Add("验证成功:" + data);
                            if (ReceiveMsg != null) { ReceiveMsg(data); }
                        }
                        else
                        {
                            ltMsg.Add("验证失败:" + data);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors go into the trace list, not out of the pool thread.
                    ltMsg.Add("报错:" + ex.Message+"," + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff"));
                }
            }
            finally {
                // Written to the OpLog folder with the file prefix FaceCheck.
                if (ltMsg.Count > 0) Log.GetIns().WriteReadmeLog(ltMsg, Log.LogType.OpLog, "FaceCheck");
                try {
                    // Close errors are swallowed so the finally block always completes.
                    myClientSocket.Shutdown(SocketShutdown.Both); myClientSocket.Close(); myClientSocket.Dispose();
                }
                catch {}
            }
        }

        /// <summary>
        /// 获取ｈｏｓｔ列表的第一个，并不花式。
        /// </summary>
        /// <returns></returns>
        private string getIPAddress()
        {
            IPAddress[] addressList = Dns.GetHostByName(Dns.GetHostName()).AddressList;
            if (addressList.Length < 1) { return ""; }
            return addressList[0].ToString();
        }

    }
}
