/*
 * Runs one AppServer on port 20201 for the whole class and redirects standard output into a shared
 * StringWriter. Each test sends one Noise line over TCP and checks both what the device receives
 * and the JSON that is printed. The writer is shared and cleared on every send, so the tests
 * depend on xUnit running a class's tests one at a time.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SuperSocket.SocketBase;
using SensorHub.Servers;
using Xunit;

namespace SensorHub.Tests
{
    //经由 AppServer 和 TCP 测试噪声命令
    public class NoiseTests
    {
        /// <summary>
        /// Date is OID 10000005 with the 3 bytes 1A 0C 0A (2026-12-10). Cell is OID 10000001 with
        /// the single byte 0x50, expected as cell 80.
        /// </summary>
        const string Date = "1000000500031A0C0A", Cell = "10000001000150";
        /// <summary>
        /// Up adds a 17-byte upload tag with time 08:30:00, interval 15 and 8 data bytes, which
        /// Upload expects as uptimes 20261210083000 and 20261210084500.
        /// </summary>
        const string Up = Date + "6000000000110004081E00000F0008010001F4020003E8";
        static readonly StringWriter output = new StringWriter();

        static NoiseTests()
        {
            AppServer<RaldezaSession> server = new AppServer<RaldezaSession>();
            server.Setup(20201, typeof(Noise.Noise).Assembly);
            server.Start();
            Console.SetOut(output);
        }

        //发送一行，返回设备收到的内容和标准输出
        static (string answer, string json) send(string operType, string tags, string fre = "nb", bool halfClose = true)
        {
            output.GetStringBuilder().Clear();
            using TcpClient client = new TcpClient("localhost", 20201) { ReceiveTimeout = 5000 };
            NetworkStream stream = client.GetStream();
            stream.Write(Encoding.UTF8.GetBytes($"Noise 12 0A 0001 10 1234 00 {operType} 0001 {tags} {fre}\r\n"));
            if (halfClose)
            {
                // Half-closing makes the server's ReadLine return null after the one line, so the
                // server closes and ReadToEnd ends. Without it, ReadToEnd waits for the server to
                // close, or fails after the 5 s timeout.
                client.Client.Shutdown(SocketShutdown.Send);
            }
            string answer = new StreamReader(stream).ReadToEnd();
            // Polls for up to 5 s for the JSON line, then returns whatever was printed, which may
            // be nothing.
            SpinWait.SpinUntil(() => output.ToString().Contains("mType"), 5000);
            return (answer, output.ToString());
        }

        [Fact]
        public void Upload()
        {
            var (answer, json) = send("05", Up + Cell + "10000007000101100000060023"
                + Convert.ToHexString(Encoding.ASCII.GetBytes("86123456789012389860012345678901234")));
            Assert.Equal("10 1234 0682\r\n", answer);
            Assert.Equal("{\"devType\":\"Noise\",\"devCode\":\"10\",\"mType\":\"Data\",\"cell\":80,\"pci\":-1,\"rsrp\":null,\"snr\":null,"
                + "\"alarms\":[\"NoiseFail\"],\"datas\":[{\"noiseVal\":3.9168,\"noiseFreq\":500,\"uptime\":\"20261210083000\"},"
                + "{\"noiseVal\":7.8336,\"noiseFreq\":1000,\"uptime\":\"20261210084500\"}],"
                + "\"configParams\":[\"861234567890123\",\"89860012345678901234\"]}\n", json);
        }

        [Fact]
        public void SetResponse()
        {
            Assert.Equal(("", "{\"devType\":\"Noise\",\"devCode\":\"10\",\"mType\":\"SetResponse\"}\n"), send("04", Up));
        }

        [Fact]
        public void HttpRelay()
        {
            var (answer, json) = send("05", Up, "433-http", false);
            Assert.Equal("HTTP/1.1 200 OK\r\n\r\n\r\n", answer);
            Assert.Contains("\"uptime\":\"20261210084500\"", json);
        }

        /// <summary>
        /// Each case sends a TrapRequest (05) and checks the reply PDU and one fragment of the
        /// printed JSON.
        /// </summary>
        [Theory]
        [InlineData("9999999900010A" + Cell, "nb", "0682", "\"cell\":80")] // 未知OID跳过
        [InlineData(Cell + "10000007000501", "nb", "0682", "\"alarms\":[]")] // 长度越界停止
        [InlineData(Date + "6000000000110004081E00000F0010010001F4020003E8", "nb", "0682", "\"20261210084500\"}]")] // Len 长于数据
        [InlineData("1000000700010010000008000102", "nb", "0682", "\"alarms\":[\"NoiseError\"]")] // 状态0无报警
        [InlineData(Cell, "433", "8682", "\"cell\":80")] // 433 置 0x80
        public void TagRules(string tags, string fre, string pdu, string expected)
        {
            var (answer, json) = send("05", tags, fre);
            Assert.Equal("10 1234 " + pdu + "\r\n", answer);
            Assert.Contains(expected, json);
        }
    }
}
