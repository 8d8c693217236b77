/*
 * Starts the socket server on the port given as the first argument (2020 by default), with
 * commands from the assembly holding Noise.Noise. It then sleeps forever, because Start returns
 * once it is listening.
 */
using System;
using System.Threading;
using SuperSocket.SocketBase;
using SensorHub.Servers;

namespace SensorHub
{
    class Program
    {
        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 2020;
            AppServer<RaldezaSession> server = new AppServer<RaldezaSession>();
            server.Setup(port, typeof(Noise.Noise).Assembly);
            server.Start();
            Console.Error.WriteLine("SensorHub 监听端口：" + port);
            //运行到进程结束
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
