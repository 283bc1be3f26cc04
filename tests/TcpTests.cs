using System.Collections.Concurrent;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using NorlaVo.NetWork.TCP;
using Xunit;

namespace NorlaVo.Tests
{
    public class TcpTests
    {
        static Thread Start(JalroMexTCPListener listener)
        {
            Thread thread = new Thread(listener.StartListen) { IsBackground = true };
            thread.Start();
            Assert.True(SpinWait.SpinUntil(() => listener.tcpLisener != null && listener.tcpLisener.Server.IsBound, 5000));
            return thread;
        }

        /// <summary>
        /// Connects a client and runs its GetMessage on a thread, which ends when the server closes the connection.
        /// </summary>
        static Thread Connect(JalroMexTCPClient client, string port, JalroMexTCPClient.MessageChuLi handler)
        {
            Assert.True(client.ConnectSever("127.0.0.1", port));
            client.FuncChuLiMessage = handler;
            Thread reader = new Thread(client.GetMessage) { IsBackground = true };
            reader.Start();
            return reader;
        }

        [Fact]
        public void EmptyConstructorServerReceivesAndAnswersClient()
        {
            BlockingCollection<string> received = new BlockingCollection<string>(), answers = new BlockingCollection<string>();
            JalroMexTCPListener listener = new JalroMexTCPListener();
            listener.localIP = IPAddress.Loopback;
            listener.localPort = "39101";
            listener.funcChuLi = msg =>
            {
                received.Add(msg);
                listener.SendToClient(listener.clientSockets[0], "re:" + msg);
            };
            Start(listener);
            JalroMexTCPClient client = new JalroMexTCPClient();
            Connect(client, "39101", answers.Add);

            Assert.True(client.SendMessage("hi"));
            string msgText;
            Assert.True(received.TryTake(out msgText, 5000));
            Assert.Equal("hi", msgText);
            Assert.True(answers.TryTake(out msgText, 5000));
            Assert.Equal("re:hi", msgText);
            client.Close();
            listener.Close();
        }

        [Fact]
        public void CloseEndsStartListenQuietlyAndClosesClients()
        {
            BlockingCollection<string> received = new BlockingCollection<string>();
            JalroMexTCPListener listener = new JalroMexTCPListener(IPAddress.Loopback, "39102");
            listener.funcChuLi = received.Add;
            Thread server = Start(listener);
            JalroMexTCPClient client = new JalroMexTCPClient();
            Thread reader = Connect(client, "39102", msg => { });
            client.SendMessage("hi");
            string msgText;
            Assert.True(received.TryTake(out msgText, 5000));

            listener.Close();
            Assert.True(server.Join(5000));
            Assert.True(reader.Join(5000));
            Assert.Empty(Application.OpenForms);
            client.Close();
        }

        [Fact]
        public void ServerWithoutHandlerShowsBoxAndFreesSlot()
        {
            JalroMexTCPListener listener = new JalroMexTCPListener(IPAddress.Loopback, "39103");
            Start(listener);
            JalroMexTCPClient client = new JalroMexTCPClient();
            Thread reader = Connect(client, "39103", msg => { });

            Assert.Equal("错误！: 未设置消息处理方法！", Box.Take());
            Assert.True(reader.Join(5000));
            Assert.True(SpinWait.SpinUntil(() => listener.clientSockets.Count == 0, 5000));
            client.Close();
            listener.Close();
        }

        [Fact]
        public void ClientBeyondMaxClientsIsDropped()
        {
            JalroMexTCPListener listener = new JalroMexTCPListener(IPAddress.Loopback, "39104");
            listener.MaxClients = 1;
            listener.funcChuLi = msg => { };
            Start(listener);
            JalroMexTCPClient first = new JalroMexTCPClient(), second = new JalroMexTCPClient();
            Thread firstReader = Connect(first, "39104", msg => { });
            Assert.True(SpinWait.SpinUntil(() => listener.clientSockets.Count == 1, 5000));

            Thread secondReader = Connect(second, "39104", msg => { });
            Assert.True(secondReader.Join(5000));
            Assert.False(firstReader.Join(200));
            Assert.Single(listener.clientSockets);
            first.Close();
            second.Close();
            listener.Close();
        }

        [Fact]
        public void ClientWithoutConnectionShowsBoxes()
        {
            JalroMexTCPClient client = new JalroMexTCPClient();
            bool result = true;
            Assert.Equal("错误！: IP地址无效！", Box.From(() => result = client.ConnectSever("not-an-ip", "39105")));
            Assert.False(result);
            Assert.Equal("错误！: 未与服务器建立连接！", Box.From(() => result = client.SendMessage("hi")));
            Assert.False(result);
            Assert.Equal("错误！: 未与服务器建立连接！", Box.From(client.GetMessage));
        }

        [Fact]
        public void ClientWithoutHandlerShowsBox()
        {
            JalroMexTCPListener listener = new JalroMexTCPListener(IPAddress.Loopback, "39106");
            listener.funcChuLi = msg => { };
            Start(listener);
            JalroMexTCPClient client = new JalroMexTCPClient();
            Assert.True(client.ConnectSever("127.0.0.1", "39106"));

            Assert.Equal("错误！: 错误信息：没有定义消息的处理方法！", Box.From(client.GetMessage));
            client.Close();
            listener.Close();
        }
    }
}
