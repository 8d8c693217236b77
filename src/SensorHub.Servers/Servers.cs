/*
 * Maps operation codes between hex and names, decodes the hex tag section of a PDU into typed Tag
 * objects keyed by an 8-hex-digit OID, and emits results either as one JSON line on standard
 * output or as a text reply over the session's socket. The helpers keep no mutable state, and
 * opeTypes is the only table, shared by both code mappings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Newtonsoft.Json;
using SuperSocket.SocketBase;
using SensorHub.Servers.JsonFormat;
using SensorHub.Servers.Commands.RALDEZACommands;

namespace SensorHub.Servers
{
    public class RaldezaSession : AppSession<RaldezaSession>
    {
        //设备连接的地址和端口
        public string HubAddr => RemoteEndPoint.ToString();
    }

    public static class Common
    {
        /// <summary>
        /// Index plus one is the wire code, so requests are odd and each response is the even code
        /// after its request.
        /// </summary>
        private static readonly string[] opeTypes = { "GetRequest", "GetResponse", "SetRequest", "SetResponse", "TrapRequest", "TrapResponse" };

        //操作类型：01..06
        public static string getOpeTypeByPdu(string operType)
        {
            // "05" gives TrapRequest, while "0A", non-hex text and null give Unknown.
            return int.TryParse(operType, NumberStyles.HexNumber, null, out int code) && code >= 1 && code <= 6
                ? opeTypes[code - 1] : "Unknown";
        }

        //应答的操作类型：Request 答以 Response，433 设备置 0x80
        public static byte getRespOperType(string opeType, bool is433)
        {
            // An unknown name gives 0 (0x80 for 433). TrapRequest 5 becomes 6, or 0x86 when is433,
            // and response codes stay as they are.
            int code = Array.IndexOf(opeTypes, opeType) + 1;
            if (code % 2 == 1)
            {
                code++;
            }
            return (byte)(is433 ? code | 0x80 : code);
        }

        //解析tag：OID(4字节) + 长度(2字节) + 值，大端
        public static List<Tag> getTags(string devTags_pdu, RaldezaSession session)
        {
            // An odd number of digits or a non-hex character throws FormatException, and an empty
            // string yields no tags.
            byte[] b = Convert.FromHexString(devTags_pdu);
            List<Tag> tags = new List<Tag>();
            int i = 0;
            while (i + 6 <= b.Length)
            {
                // The OID is cut from the hex text at two characters per byte, so it keeps the
                // input's letter case.
                string oid = devTags_pdu.Substring(i * 2, 8);
                int len = b[i + 4] << 8 | b[i + 5];
                i += 6;
                // A value that runs past the end stops decoding but keeps the tags already read.
                if (i + len > b.Length)
                {
                    session.Logger.Info("TAG长度越界：oid：" + oid);
                    break;
                }
                byte[] v = b[i..(i + len)];
                i += len;
                // Reads 16 bits from v, big-endian. RSRP and SNR cast the result to short, so FFEC
                // gives -20.
                int be(int at) => v[at] << 8 | v[at + 1];
                // Each case reads fixed offsets of v, so the value must be long enough for them.
                // The value 0004081E00000F0008010001F4020003E8 (17 bytes) gives BizType 4,
                // CollectTime 08:30:00, CollectInter 15, Len 8 and a DataValue of the last 17 - 9
                // bytes, whatever Len says. The date value 1A0C0A gives 2026-12-10.
                Tag tag = oid switch
                {
                    "60000000" => new UploadTag
                    {
                        BizType = be(0),
                        CollectTime = $"{v[2]:D2}:{v[3]:D2}:{v[4]:D2}",
                        CollectInter = be(5),
                        Len = be(7),
                        DataValue = Convert.ToHexString(v, 9, len - 9)
                    },
                    "10000001" => new CellTag { Cell = v[0] },
                    "10000002" => new PCITag { PCI = be(0) },
                    "10000003" => new RSRPTag { RSRP = (short)be(0) },
                    "10000004" => new SNRTag { SNR = (short)be(0) },
                    "10000005" => new SystemDateTag { CollectDate = $"20{v[0]:D2}-{v[1]:D2}-{v[2]:D2}" },
                    "10000006" => new SensorStartupTag
                    {
                        IMEI = Encoding.ASCII.GetString(v, 0, 15),
                        ICCID = Encoding.ASCII.GetString(v, 15, 20)
                    },
                    "10000007" => new SensorException0Tag { state = v[0] },
                    "10000008" => new SensorException1Tag { state = v[0] },
                    _ => null
                };
                if (tag == null)
                {
                    session.Logger.Info("未知TAG：oid：" + oid);
                    // i has already moved past the value, so an unknown OID is skipped by its
                    // length alone.
                    continue;
                }
                tag.Oid = oid;
                tags.Add(tag);
            }
            return tags;
        }

        //协议数据上行：标准输出一行JSON
        public static void sendMessage(RaldezaSession session, string devType, string devCode, int cell, int pci,
            int? rsrp, int? snr, List<string> alarms, List<DatasJson> datas, List<string> configParams)
        {
            // JSON keys follow the anonymous object's member order, and a null rsrp or snr is
            // written as null.
            Console.WriteLine(JsonConvert.SerializeObject(new
            {
                devType, devCode, mType = "Data", cell, pci, rsrp, snr, alarms, datas, configParams
            }));
        }

        public static void sendSetResponse(RaldezaSession session, string devCode, string devType)
        {
            Console.WriteLine(JsonConvert.SerializeObject(new { devType, devCode, mType = "SetResponse" }));
        }

        //应答下行：devCode devCheckCode PDU
        public static void sendConfig(RaldezaSession session, string devCode, string devCheckCode, string fre, byte[] pduByte)
        {
            // Sends devCode, the check code and the PDU as uppercase hex, separated by spaces and
            // ended by CRLF, for example "10 1234 0682".
            session.Send(devCode + " " + devCheckCode + " " + Convert.ToHexString(pduByte) + "\r\n");
        }
    }
}

namespace SensorHub.Servers.JsonFormat
{
    public class DatasJson
    {
        private string _uptime;
        public string uptime { get => _uptime; set => _uptime = value; }
    }
}

namespace SensorHub.Servers.Commands
{
    /// <summary>
    /// Subclasses claim a Tag with isThisTag and process it in resolve with the session that
    /// delivered it. Interval, CollectTime and DataList are settable state for that work.
    /// </summary>
    public abstract class TagHandler
    {
        public int Interval { get; set; }
        public string CollectTime { get; set; }
        public List<Object> DataList { get; set; }
        public abstract bool isThisTag(Tag tag);
        public abstract void resolve(Tag tag, RaldezaSession session);
    }
}

namespace SensorHub.Servers.Commands.RALDEZACommands
{
    public class Tag
    {
        public string Oid { get; set; }
    }

    //数据上传
    public class UploadTag : Tag
    {
        public int BizType { get; set; }
        public string CollectTime { get; set; }
        public int CollectInter { get; set; }
        public int Len { get; set; }
        public string DataValue { get; set; }
    }

    public class CellTag : Tag
    {
        public int Cell { get; set; }
    }

    public class PCITag : Tag
    {
        public int PCI { get; set; }
    }

    public class RSRPTag : Tag
    {
        public short RSRP { get; set; }
    }

    public class SNRTag : Tag
    {
        public short SNR { get; set; }
    }

    public class SystemDateTag : Tag
    {
        public string CollectDate { get; set; }
    }

    //设备上电：IMEI、ICCID
    public class SensorStartupTag : Tag
    {
        /// <summary>
        /// The IMEI is the value's first 15 ASCII bytes, and the ICCID is the next 20.
        /// </summary>
        public string IMEI { get; set; }
        public string ICCID { get; set; }
    }

    public class SensorException0Tag : Tag
    {
        public int state { get; set; }
    }

    public class SensorException1Tag : Tag
    {
        public int state { get; set; }
    }
}
