/*
 * Wraps one TcpClient through a cycle of connect, send, blocking receive and close, and reports
 * errors in message boxes rather than exceptions. ConnectSever must succeed first, because it
 * stores the NetworkStream that SendMessage and GetMessage use. GetMessage reads until the server
 * closes the stream. It hands each decoded, trimmed chunk to FuncChuLiMessage, so it blocks its
 * thread and the delegate has to be set beforehand. Close disposes the stream and the client and
 * sets tcpClient to null. CheckTCPClient then replaces tcpClient with a new one at the next
 * connect, send or receive.
 */
using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;

namespace NorlaVo.NetWork.TCP
{
    public class JalroMexTCPClient
    {
        /// <summary>
        /// Callback type for received text; it is called once per chunk read, not once per logical
        /// message.
        /// </summary>
        public delegate void MessageChuLi(string msg);
        public MessageChuLi FuncChuLiMessage = null;//消息的处理方法类型

        /// <summary>
        /// Assigned only by a successful ConnectSever, and is null until then; the Connected checks
        /// keep SendMessage and GetMessage from using it earlier.
        /// </summary>
        private NetworkStream stream;
        public string localPort;
        public IPAddress localIP;
        /// <summary>
        /// Public and replaceable; CheckTCPClient builds a new one when Close has set it to null.
        /// </summary>
        public TcpClient tcpClient = new TcpClient();

        /// <summary>
        /// 定义一个TCP协议的客户端
        /// </summary>
        public JalroMexTCPClient()
        {
        }

        /// <summary>
        /// 定义一个TCP协议的客户端
        /// </summary>
        /// <param name="localip">本地的IP地址</param>
        /// <param name="localport">本地的端口</param>
        public JalroMexTCPClient(IPAddress localip, string localport)
        {
            try
            {
                // Replaces the client already created by the field initializer; any failure here
                // only shows a box and the object is still returned.
                tcpClient = new TcpClient();
                localIP = localip;
                localPort = localport;
            }
            catch (System.Exception e)
            {
                System.Diagnostics.Debug.WriteLine(e.Message);
                System.Windows.Forms.MessageBox.Show("错误信息：" + e.Message, "实例化MrOwlTCPClient对象失败！");
            }
        }

        /// <summary>
        /// 检查TCP客户端属性对象
        /// </summary>
        private void CheckTCPClient()
        {
            if (this.tcpClient == null)
            {
                tcpClient = new TcpClient();
            }
        }

        /// <summary>
        /// 连接问服务端
        /// </summary>
        /// <param name="remoteIP">服务器端IP</param>
        /// <param name="remotePort">服务器端端口号</param>
        /// <returns>连接是否成功</returns>
        public bool ConnectSever(string remoteIP, string remotePort)
        {
            bool result = false;
            // Needed after Close, which leaves tcpClient null.
            CheckTCPClient();//检查TcpClient属性对象
            IPAddress remoteip;
            // Only numeric addresses are accepted; a host name fails TryParse and no DNS lookup is
            // made.
            if (!IPAddress.TryParse(remoteIP, out remoteip))
            {
                MessageBox.Show("IP地址无效！", "错误！");
                result = false;
            }
            else
            {
                // A non-numeric or out-of-range port and a refused connection all end in the catch
                // and return false.
                try
                {
                    //连接远程地址
                    tcpClient.Connect(remoteip, int.Parse(remotePort));

                    //通过TCP客户端获取一个网络流对象
                    this.stream = this.tcpClient.GetStream();
                    result = true;
                }
                catch (Exception ex)
                {
                    MessageBox.Show("错误信息：" + ex.Message, "错误！");
                    result = false;
                }
            }
            return result;
        }

        /// <summary>
        /// 发送消息
        /// </summary>
        /// <param name="message">发送的消息</param>
        /// <returns>发送成功或者失败</returns>
        public bool SendMessage(string message)
        {
            bool result = false;
            CheckTCPClient();//检查TcpClient属性
            // Connected reflects the last socket operation, so a peer that has gone away can still
            // pass this check until a write fails.
            if (!tcpClient.Connected)
            {
                MessageBox.Show("未与服务器建立连接！", "错误！");
                result = false;
            }
            else
            {
                try
                {
                    // Encoding.Default depends on the platform and runtime, so the server must
                    // decode with the same encoding for the text to match.
                    byte[] sendBuffer = Encoding.Default.GetBytes(message.ToCharArray());
                    // The bytes are written with no length prefix or delimiter, so the receiver
                    // may see several messages, or part of one, in a single read.
                    stream.Write(sendBuffer, 0, sendBuffer.Length);
                    result = true;
                }
                catch (Exception ex)
                {
                    MessageBox.Show("错误信息：" + ex.Message, "错误！");
                    result = false;
                }
            }
            return result;
        }

        /// <summary>
        /// 从服务端获取数据
        /// </summary>
        public void GetMessage()
        {
            CheckTCPClient();//检查TcpClient属性
            if (!tcpClient.Connected)
            {
                MessageBox.Show("未与服务器建立连接！", "错误！");
            }
            else
            {
                if (this.FuncChuLiMessage != null)//当属性中设置了消息处理方法时便执行下列操作
                {
                    // Each Read returns at most 1024 bytes, so a longer message reaches the
                    // handler in several pieces.
                    byte[] recvBuffer = new byte[1024];
                    // The decoder keeps the bytes of a character that a read cuts in two for the next read.
                    Decoder decoder = Encoding.Default.GetDecoder();
                    // Sized for the most characters that 1024 bytes can decode to, so GetChars
                    // never overflows the array.
                    char[] recvChars = new char[Encoding.Default.GetMaxCharCount(recvBuffer.Length)];
                    // An exception from the read or from the handler leaves the loop and is
                    // swallowed, after which GetMessage returns normally.
                    try
                    {
                        //判断网络流中的数据是否是可读的
                        if (!stream.CanRead)
                        {
                            return;
                        }
                        while (true)
                        {
                            //网络流开始读入数据
                            int bytes = stream.Read(recvBuffer, 0, recvBuffer.Length);
                            // Read returns 0 once the server has closed its side, which ends the
                            // loop and the method.
                            if (bytes == 0)
                            {
                                break;
                            }
                            //对传过来的数据进行解码
                            string responseText = new string(recvChars, 0, decoder.GetChars(recvBuffer, 0, bytes, recvChars, 0));
                            //去掉首位空格
                            responseText = responseText.Trim();
                            //调用消息处理方法处理接收的数据
                            this.FuncChuLiMessage(responseText);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                else
                {
                    MessageBox.Show("错误信息：没有定义消息的处理方法！", "错误！");
                }
            }
        }

        /// <summary>
        /// 关闭连接
        /// </summary>
        public void Close()
        {
            // Any exception while closing is swallowed, so Close never throws.
            try
            {
                //关闭流连接
                if (stream != null)
                {
                    stream.Close();
                }
                //关闭客户端连接
                tcpClient.Close();
                // A closed TcpClient cannot connect again, so CheckTCPClient makes a new one.
                tcpClient = null;
            }
            catch
            {
            }
        }
    }
}
