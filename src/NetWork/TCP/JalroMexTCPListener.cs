/*
 * Runs a TCP server that accepts clients on one thread and reads each client on its own background
 * thread, passing decoded text to funcChuLi. StartListen blocks in an accept loop. Each accepted
 * Socket goes into clientSockets, up to MaxClients, and ReceiveClient removes and closes it when
 * that client's connection ends. clientSockets is shared by the accept thread, the receive threads
 * and Close, so each access to it here locks the list. Close clears the listening flag before
 * stopping the listener, so the accept loop can tell a shutdown from a real error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

namespace NorlaVo.NetWork.TCP
{
    /// <summary>
    /// TCP协议通讯 -- 服务器端
    /// </summary>
    public class JalroMexTCPListener
    {
        /// <summary>
        /// Built on IPAddress.Any by the constructor; CheckTCPListenner builds one from localIP
        /// only when it is still null.
        /// </summary>
        public TcpListener tcpLisener;//监听对象
        public IPAddress localIP;//本地IP地址
        public string localPort;//本地端口号
        /// <summary>
        /// Holds the most recently accepted socket; Close closes it along with the list.
        /// </summary>
        private Socket tmpSocket;//客户端通讯对象
        /// <summary>
        /// volatile, so the accept thread sees the false written by Close from another thread.
        /// </summary>
        private volatile bool listening;//是否正在监听，Close时置为false
        /// <summary>
        /// 客户端Socket对象列表
        /// </summary>
        public List<Socket> clientSockets = new List<Socket>();

        /// <summary>
        /// 最大监听客户数量
        /// </summary>
        public int MaxClients = 100;

        /// <summary>
        /// 消息处理的方法委托
        /// </summary>
        /// <param name="msg">TCP接收到的客户端消息</param>
        public delegate void MessageChuLi(string msg);
        /// <summary>
        /// Invoked on a client's receive thread, not the UI thread, so a handler that touches
        /// Windows Forms controls must marshal the call back itself.
        /// </summary>
        public MessageChuLi funcChuLi;
        
        /// <summary>
        /// 构建一个TCP协议监听服务对象
        /// </summary>
        public JalroMexTCPListener()
        {
        }

        /// <summary>
        /// 构建一个TCP协议监听服务对象
        /// </summary>
        /// <param name="localip"></param>
        /// <param name="localport"></param>
        public JalroMexTCPListener(IPAddress localip, string localport)
        {
            // A non-numeric or out-of-range port throws here and only shows a box, leaving
            // tcpLisener null.
            try
            {
                //实例化本地端口和监听地址
                localIP = localip;
                localPort = localport;
                //实例化监听对象("本机所有IP"或者：localip，端口)
                tcpLisener = new TcpListener(IPAddress.Any, int.Parse(localPort));
                //实例化客户端对象列表
                clientSockets = new List<Socket>();
            }
            catch (Exception ex)
            {
                MessageBox.Show("错误信息：" + ex.Message, "错误！");
            }
        }

        /// <summary>
        /// 检查TCP服务器监听属性对象是否存在
        /// </summary>
        private void CheckTCPListenner()
        {
            // Binds to localIP rather than IPAddress.Any, so a listener built here accepts on that
            // address only.
            if (tcpLisener == null)
            {
                //实例化监听对象
                tcpLisener = new TcpListener(this.localIP, int.Parse(this.localPort));
            }
        }

        /// <summary>
        /// 开始监听
        /// </summary>
        public void StartListen()
        {
            CheckTCPListenner();//检查TCP服务器监听属性对象是否存在
            //开始监听
            tcpLisener.Start();
            listening = true;
            // This loop runs until Close stops the listener, so StartListen blocks its calling
            // thread and should run on a thread of its own.
            while (true)
            {
                try
                {
                    //获取一个套接字对象
                    Socket socket = tcpLisener.AcceptSocket();
                    // The capacity check runs under the lock, but the rejected socket is closed
                    // outside it, so Close and the receive threads are not held up.
                    bool accepted = false;
                    lock (clientSockets)
                    {
                        // With MaxClients at 100 and 100 sockets listed, the 101st connection is
                        // accepted and then closed at once; a slot frees when a ReceiveClient call
                        // finishes and removes its socket.
                        if (clientSockets.Count < MaxClients)
                        {
                            //将该客户端对象添加进通讯中
                            clientSockets.Add(socket);
                            accepted = true;
                        }
                    }
                    if (!accepted)
                    {
                        socket.Close();
                    }
                    else
                    {
                        //将刚连接的客户端的对象记录在临时属性中
                        tmpSocket = socket;
                        //单开一个线程用于监听该客户端的数据
                        Thread myThread = new Thread(() => ReceiveClient(socket));
                        // The lambda captures this pass's own socket local, so a later accept that
                        // overwrites tmpSocket does not change which client the thread reads; as a
                        // background thread it does not keep the process alive.
                        myThread.IsBackground = true;
                        myThread.Start();
                    }
                }
                catch (Exception ex)
                {
                    // Once Close has stopped the listener, the accept failure ends the loop quietly;
                    // any other accept failure shows a box and loops again.
                    if (!listening)
                    {
                        return;
                    }
                    MessageBox.Show("错误信息：" + ex.Message, "错误！");
                }
            }
        }
        
        /// <summary>
        /// 关闭监听服务
        /// </summary>
        public void Close()
        {   
            //停止监听
            listening = false;
            // Stopping the listener makes the blocked AcceptSocket throw, and StartListen then
            // returns because listening is already false.
            tcpLisener.Stop();
            //关闭客户端的连接
            lock (clientSockets)
            {
                if (clientSockets.Count > 0)
                {
                    // Closing each socket makes its blocked Receive fail; that thread's finally
                    // waits for this lock before removing the socket, so the indexes stay valid
                    // through this loop.
                    for (int i = 0; i < clientSockets.Count; i++)
                    {
                        //关闭所有客户端的连接
                        clientSockets[i].Close();
                    }
                    // The last accepted socket is normally also in the list, so it may be closed a
                    // second time here.
                    tmpSocket.Close();
                }
            }
        }

        /// <summary>
        /// 启动接收客户端消息服务
        /// </summary>
        private void StartService()
        {
            //获取刚接入的客户端对象
            ReceiveClient(this.tmpSocket);
        }

        /// <summary>
        /// 接收指定客户端的消息，连接结束后将其移出客户端列表
        /// </summary>
        /// <param name="clientSocket">客户端Socket对象</param>
        private void ReceiveClient(Socket clientSocket)
        {
            try
            {
                //开始监听该客户端是否有消息发送过来
                if (clientSocket.Connected)
                {
                    // Without a handler the socket is never read; the finally below still removes
                    // and closes it.
                    if (funcChuLi == null)
                    {
                        MessageBox.Show("未设置消息处理方法！","错误！");
                    }
                    else
                    {
                        //设置接收消息缓冲区空间
                        byte[] recvByte = new byte[1024];
                        // The decoder keeps the bytes of a character that a read cuts in two for the next read.
                        Decoder decoder = Encoding.Default.GetDecoder();
                        // Sized for the largest decode of 1024 bytes, so GetChars cannot run past
                        // the array.
                        char[] recvChars = new char[Encoding.Default.GetMaxCharCount(recvByte.Length)];
                        while (true)
                        {
                            try
                            {
                                //如果有发送过来消息，则存放在接收缓冲区
                                int count = clientSocket.Receive(recvByte);
                                // Receive returns 0 when the client shuts down its side, which
                                // ends this client's loop.
                                if (count <= 0)
                                {
                                    break;
                                }
                                //通过基本的编码格式获取消息
                                string strTemp = new string(recvChars, 0, decoder.GetChars(recvByte, 0, count, recvChars, 0));
                                // Unlike the client class, the text is passed on without trimming.
                                funcChuLi.Invoke(strTemp);
                            }
                            catch (Exception)
                            {
                                // A failure on a socket that is still connected, including one
                                // thrown by the handler, is ignored and the loop reads again.
                                if (!clientSocket.Connected)
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                // Runs on every exit path, so the client's slot under MaxClients is released
                // whether it disconnected, failed or had no handler.
                lock (clientSockets)
                {
                    clientSockets.Remove(clientSocket);
                }
                clientSocket.Close();
            }
        }

        /// <summary>
        /// 向具体的TCP客户端发送消息
        /// </summary>
        /// <param name="clientSocket">客户端Socket对象</param>
        /// <param name="msg">消息字符串</param>
        /// <returns>是否发送成功</returns>
        public bool SendToClient(Socket clientSocket, string msg)
        {
            bool result = false;
            // Any failure in encoding or Send, such as a closed socket or a null msg, shows a box
            // and returns false.
            try
            {
                //对发送的消息进行编码格式处理
                byte[] sendBuffer = Encoding.Default.GetBytes(msg.ToCharArray());
                //发送消息
                clientSocket.Send(sendBuffer);
                result = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("错误信息：" + ex.Message, "错误！");
                result = false;
            }
            return result;
        }
    }
}
