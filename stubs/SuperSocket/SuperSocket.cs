// SuperSocket 1.6 的替身（stand-in）：没有注册表提供 SuperSocket 1.6，这里只写本项目调用的成员。
// 命令行协议：每行 "KEY p1 p2 ..."，交给类名等于 KEY 的命令。
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using SuperSocket.SocketBase.Command;
using SuperSocket.SocketBase.Protocol;

namespace SuperSocket.SocketBase.Protocol
{
    public class StringRequestInfo
    {
        public string Key { get; set; }
        public string Body { get; set; }
        public string[] Parameters { get; set; }
    }
}

namespace SuperSocket.SocketBase.Command
{
    public abstract class CommandBase<TAppSession, TRequestInfo>
    {
        public abstract void ExecuteCommand(TAppSession session, TRequestInfo requestInfo);
    }
}

namespace SuperSocket.SocketBase
{
    public class Logger
    {
        public void Info(string message)
        {
            // Writes straight to standard error with a local timestamp, whereas SuperSocket's
            // logger is an ILog routed through its configured log factory.
            Console.Error.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + message);
        }
    }

    public class AppSession<TAppSession> where TAppSession : AppSession<TAppSession>
    {
        internal Socket Socket;
        internal bool Closed;
        public string SessionID { get; } = Guid.NewGuid().ToString();
        public Logger Logger { get; } = new Logger();
        public EndPoint RemoteEndPoint { get; internal set; }

        public void Send(string message)
        {
            if (!Closed)
            {
                Socket.Send(Encoding.UTF8.GetBytes(message));
            }
        }

        public void Close()
        {
            Closed = true;
            Socket.Close();
        }
    }

    public class AppServer<TAppSession> where TAppSession : AppSession<TAppSession>, new()
    {
        private TcpListener listener;
        private Dictionary<string, CommandBase<TAppSession, StringRequestInfo>> commands;

        public bool Setup(int port, params Assembly[] commandAssemblies)
        {
            listener = new TcpListener(IPAddress.Any, port);
            commands = commandAssemblies.SelectMany(a => a.GetTypes())
                .Where(t => !t.IsAbstract && typeof(CommandBase<TAppSession, StringRequestInfo>).IsAssignableFrom(t))
                .ToDictionary(t => t.Name, t => (CommandBase<TAppSession, StringRequestInfo>)Activator.CreateInstance(t));
            return true;
        }

        public bool Start()
        {
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    Socket socket = await listener.AcceptSocketAsync();
                    _ = Task.Run(() => serve(socket));
                }
            });
            // Always returns true here, and a port already in use throws from listener.Start,
            // whereas SuperSocket's Start reports that failure by returning false.
            return true;
        }

        //每个连接单独处理
        private void serve(Socket socket)
        {
            TAppSession session = new TAppSession { Socket = socket, RemoteEndPoint = socket.RemoteEndPoint };
            try
            {
                StreamReader reader = new StreamReader(new NetworkStream(socket), Encoding.UTF8);
                string line;
                while (!session.Closed && (line = reader.ReadLine()) != null)
                {
                    int i = line.IndexOf(' ');
                    StringRequestInfo request = new StringRequestInfo
                    {
                        Key = i < 0 ? line : line.Substring(0, i),
                        Body = i < 0 ? "" : line.Substring(i + 1)
                    };
                    request.Parameters = request.Body.Split(' ');
                    if (commands.TryGetValue(request.Key, out var command))
                    {
                        command.ExecuteCommand(session, request);
                    }
                    else
                    {
                        session.Logger.Info("未知命令：" + request.Key);
                    }
                }
            }
            catch (Exception e)
            {
                session.Logger.Info("命令出错：" + e);
            }
            session.Close();
        }
    }
}
