/*
 * Reads settings from the INI file named by the first argument, and writes the default for any key
 * that is missing. It then runs a loopback TCP listener on the configured port on a background
 * thread, connects a client and sends each remaining argument, waiting up to five seconds for each
 * answer before it closes both ends. Next it fills the static SQL Server settings from the same
 * INI and prints the connection string built from them. Last, it builds a parameterised command
 * and prints its text and parameters.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Net;
using System.Threading;
using NorlaVo.Config;
using NorlaVo.DataBase;
using NorlaVo.NetWork;
using NorlaVo.NetWork.TCP;

namespace NorlaVo.Example
{
    // Uses the library as a program would: NorlaVo.Example.exe <INI file> <message>...
    class Program
    {
        /// <summary>
        /// Shared by Setting and assigned at the start of Main; calling Setting before that
        /// assignment throws a NullReferenceException.
        /// </summary>
        static JalroMexIniFile ini;

        // Reads a key from the INI, writing the default there first where the key is missing.
        static string Setting(string field, string key, string defaultValue)
        {
            string value = defaultValue;
            // value starts as the default, so when the read fails and leaves the ref argument
            // untouched, the default is returned and also stored for the next run.
            if (!ini.GetValueOfKey(field, key, ref value))
            {
                ini.SetValueOfKey(field, key, defaultValue);
            }
            return value;
        }

        static void Main(string[] args)
        {
            // The INI path is required: with no arguments, args[0] throws an
            // IndexOutOfRangeException.
            ini = new JalroMexIniFile(args[0]);
            string port = Setting("tcp", "port", "9050");
            IPAddress ip;
            Console.WriteLine(JalroMexNetWork.GetLocalIP(out ip) ? "local IP: " + ip : "local IP: not found");

            JalroMexTCPListener listener = new JalroMexTCPListener(IPAddress.Loopback, port);
            listener.funcChuLi = msg =>
            {
                Console.WriteLine("server received: " + msg);
                // Answers the first client in the list, which in this program is the only one.
                listener.SendToClient(listener.clientSockets[0], "answer to " + msg);
            };
            new Thread(listener.StartListen) { IsBackground = true }.Start();
            // Waits at most 5000 ms for the listener socket to bind, so the connect below does not
            // race StartListen.
            SpinWait.SpinUntil(() => listener.tcpLisener.Server.IsBound, 5000);

            // Auto-reset pairs each message sent with one answer; WaitOne(5000) goes on to the
            // next message if no answer comes in time.
            AutoResetEvent answered = new AutoResetEvent(false);
            JalroMexTCPClient client = new JalroMexTCPClient();
            client.FuncChuLiMessage = msg =>
            {
                Console.WriteLine("client received: " + msg);
                answered.Set();
            };
            client.ConnectSever("127.0.0.1", port);
            // GetMessage keeps reading until the connection ends, so it runs on a thread of its
            // own.
            new Thread(client.GetMessage) { IsBackground = true }.Start();
            // Starts at 1 because args[0] is the INI path.
            for (int i = 1; i < args.Length; i++)
            {
                client.SendMessage(args[i]);
                answered.WaitOne(5000);
            }
            client.Close();
            listener.Close();

            // These calls also write db defaults into the INI where keys are missing.
            JalroMexDB_SQLserver.server = Setting("db", "server", "localhost");
            JalroMexDB_SQLserver.database = Setting("db", "database", "Shop");
            JalroMexDB_SQLserver.user = Setting("db", "user", "sa");
            JalroMexDB_SQLserver.password = Setting("db", "password", "secret");
            Console.WriteLine("connection string: " + JalroMexDB_SQLserver.GetSysConnectionString());
            DbCommand cmd = JalroMexDB_SQLserver.GetDbCommand("SELECT * FROM Orders WHERE Customer = @customer AND Total > @total",
                JalroMexDB_SQLserver.GetDbConnection());
            JalroMexDB_SQLserver.AddCmdParameter(cmd, "@customer", DbType.AnsiString, 50, "Alice");
            // The tests show DbType.Double maps to SqlDbType.Float.
            JalroMexDB_SQLserver.AddCmdParameter(cmd, "@total", DbType.Double, 8, 10.5);
            Console.WriteLine("command: " + cmd.CommandText);
            // The foreach casts each parameter to SqlParameter, which works because GetDbCommand
            // gives a SqlCommand.
            foreach (SqlParameter p in cmd.Parameters)
            {
                Console.WriteLine("  " + p.ParameterName + " " + p.SqlDbType + " = " + p.Value);
            }
        }
    }
}
