/*
 * Tests the TCP listener and client over loopback, each on a port of its own. Start runs
 * StartListen on a background thread and waits for the bind. Connect connects, then runs
 * GetMessage on a reader thread whose end shows that the server dropped the connection. Handlers
 * feed BlockingCollections so that asserts can wait with timeouts. Error paths show message boxes,
 * which Box.Take and Box.From close, returning their caption and text.
 */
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
            // tcpLisener is checked for null first, so the spin does not throw while the field is
            // still unassigned.
            Assert.True(SpinWait.SpinUntil(() => listener.tcpLisener != null && listener.tcpLisener.Server.IsBound, 5000));
            return thread;
        }

        /// <summary>
        /// Connects a client and runs its GetMessage on a thread, which ends when the server closes the connection.
        /// </summary>
        static Thread Connect(JalroMexTCPClient client, string port, JalroMexTCPClient.MessageChuLi handler)
        {
            // A failed connect shows a box, so it runs on a thread that the test does not wait on for ever.
            bool connected = false;
            Thread connect = new Thread(() => connected = client.ConnectSever("127.0.0.1", port)) { IsBackground = true };
            connect.Start();
            // Reading connected after a successful Join sees the value set on the connect thread.
            Assert.True(connect.Join(5000) && connected);
            // The handler is set before the reader starts, since GetMessage without one shows a
            // box (see ClientWithoutHandlerShowsBox).
            client.FuncChuLiMessage = handler;
            Thread reader = new Thread(client.GetMessage) { IsBackground = true };
            reader.Start();
            return reader;
        }

        [Fact]
        public void EmptyConstructorServerReceivesAndAnswersClient()
        {
            BlockingCollection<string> received = new BlockingCollection<string>(), answers = new BlockingCollection<string>();
            // With the empty constructor, address and port are set through the fields before
            // Start.
            JalroMexTCPListener listener = new JalroMexTCPListener();
            listener.localIP = IPAddress.Loopback;
            listener.localPort = "39101";
            listener.funcChuLi = msg =>
            {
                received.Add(msg);
                // Replies to clientSockets[0], the only client connected at that time.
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
            // Close must remove the socket from the listener's list; waiting for zero makes
            // clientSockets[0] refer to the new connection below.
            Assert.True(SpinWait.SpinUntil(() => listener.clientSockets.Count == 0, 5000));

            // The same client connects again after Close.
            Connect(client, "39101", answers.Add);
            Assert.True(client.SendMessage("again"));
            Assert.True(answers.TryTake(out msgText, 5000));
            Assert.Equal("re:again", msgText);
            client.Close();
            listener.Close();
        }

        /// <summary>
        /// Joins chunks until at least length characters have arrived or no chunk comes within 5 s,
        /// as one message can arrive in pieces; for the 1024-character message, chunks summing to
        /// 1024 end the loop.
        /// </summary>
        static string Gather(BlockingCollection<string> chunks, int length)
        {
            string text = "", chunk;
            while (text.Length < length && chunks.TryTake(out chunk, 5000))
            {
                text += chunk;
            }
            return text;
        }

        [Fact]
        public void CharacterAcrossReadBoundaryIsDecodedWhole()
        {
            BlockingCollection<string> received = new BlockingCollection<string>(), answers = new BlockingCollection<string>();
            JalroMexTCPListener listener = new JalroMexTCPListener(IPAddress.Loopback, "39107");
            listener.funcChuLi = received.Add;
            Start(listener);
            JalroMexTCPClient client = new JalroMexTCPClient();
            Connect(client, "39107", answers.Add);
            // Waits until the server has registered the client, so clientSockets[0] exists for
            // SendToClient.
            Assert.True(SpinWait.SpinUntil(() => listener.clientSockets.Count == 1, 5000));
            // Both read buffers hold 1024 bytes, so the bytes of the last character fall into two reads.
            string message = new string('a', 1023) + "中";

            Assert.True(client.SendMessage(message));
            Assert.Equal(message, Gather(received, message.Length));
            Assert.True(listener.SendToClient(listener.clientSockets[0], message));
            Assert.Equal(message, Gather(answers, message.Length));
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

            // Closing the listener must end StartListen and close the client connection, which
            // ends the reader, all without showing a box.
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

            // funcChuLi is never set, so the server shows this box once the client connects, then
            // drops that connection, ending the reader and freeing its slot.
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
            // With one slot, a second connect still succeeds, but the server closes it at once.
            listener.MaxClients = 1;
            listener.funcChuLi = msg => { };
            Start(listener);
            JalroMexTCPClient first = new JalroMexTCPClient(), second = new JalroMexTCPClient();
            Thread firstReader = Connect(first, "39104", msg => { });
            Assert.True(SpinWait.SpinUntil(() => listener.clientSockets.Count == 1, 5000));

            Thread secondReader = Connect(second, "39104", msg => { });
            Assert.True(secondReader.Join(5000));
            // The first client must stay connected; its reader is still running after 200 ms.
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
            // An unparsable address gives a box and false. With no connection, SendMessage and
            // GetMessage each show the same box, so each runs through Box.From because the box
            // blocks its thread.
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
            // A successful connect shows no box, so it runs on the test thread directly.
            Assert.True(client.ConnectSever("127.0.0.1", "39106"));

            // FuncChuLiMessage is never set, so GetMessage shows a box instead of reading.
            Assert.Equal("错误！: 错误信息：没有定义消息的处理方法！", Box.From(client.GetMessage));
            client.Close();
            listener.Close();
        }
    }
}
