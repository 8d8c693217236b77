/*
 * Decodes noise-recorder reports that arrive as a SuperSocket string request and forwards them as
 * JSON data, alarms and device parameters. The Noise command reads ten positional parameters,
 * answers set-responses immediately, and otherwise splits the tag payload through Common.getTags.
 * It then routes each tag by its runtime type. Upload tags of business type 0x0004 go through
 * NoiseTagHandler, which turns hex text into alternating value and frequency entries that become
 * timestamped NoiseDatasJson records. Network, date, exception and startup tags fill local
 * variables. Everything collected is sent upstream with Common.sendMessage, and a two-byte
 * response PDU is sent back with Common.sendConfig.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SuperSocket.SocketBase.Command;
using SensorHub.Servers.JsonFormat;
using SuperSocket.SocketBase.Protocol;
using SensorHub.Servers;
using SensorHub.Servers.Commands.RALDEZACommands;
using SensorHub.Servers.Commands;

namespace SensorHub.Noise
{
    //噪声传感器数据
    public class NoiseDatasJson : DatasJson
    {
        /// <summary>
        /// Sound level after scaling by 0.0153 in NoiseTagHandler.resolve.
        /// </summary>
        private double _noiseVal;
        public double noiseVal { get => _noiseVal; set => _noiseVal = value; }
        /// <summary>
        /// Frequency taken straight from the hex field without scaling.
        /// </summary>
        private int _noiseFreq;
        public int noiseFreq { get => _noiseFreq; set => _noiseFreq = value; }
        /// <summary>
        /// uptime is the inherited field and receives a yyyyMMddHHmmss string built by the caller.
        /// </summary>
        public NoiseDatasJson(string uptime, double noiseVal, int noiseFreq)
        {
            this.uptime = uptime;
            this.noiseVal = noiseVal;
            this.noiseFreq = noiseFreq;
        }
    }

    /// <summary>
    /// Holds one upload tag's interval, collect time and a flat reading list between resolve and
    /// the command that reads them.
    /// </summary>
    class NoiseTagHandler : TagHandler
    {
        /// <summary>
        /// Accepts a tag only when it is an UploadTag whose business type is 0x0004; every other
        /// tag, including null, returns false.
        /// </summary>
        public override bool isThisTag(Tag tag)
        {
            if (!(tag is UploadTag))
            {
                return false;
            }
            UploadTag uTag = tag as UploadTag;
            if (uTag.BizType == 0x0004)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Assumes tag is an UploadTag, since the as-cast yields null otherwise and the next line
        /// would throw.
        /// </summary>
        public override void resolve(Tag tag, RaldezaSession session)
        {
            UploadTag uTag = tag as UploadTag;
            this.Interval = uTag.CollectInter;
            this.CollectTime = uTag.CollectTime;
            int len = uTag.Len;
            string datavalue = uTag.DataValue;
            session.Logger.Info("噪声数据上传TAG：oid：" + uTag.Oid
                + " 采集间隔: " + this.Interval + "采集时间："
                + this.CollectTime + "上传数值：" + datavalue);
            // Replaced on every call, so readings never accumulate across tags.
            this.DataList = new List<Object>();
            // Each reading takes 8 hex characters: 4 for the value and 4 for the frequency. The
            // count is the smaller of Len/4 and what the text actually holds, so Substring cannot
            // run past the end; a null DataValue gives zero readings.
            int available = datavalue == null ? 0 : datavalue.Length / 8;
            int count = Math.Min(len / 4, available);
            for (int i = 0; i < count; i++)
            {
                // Example: "0064003200C80019" with Len 8 gives two readings; the first pair,
                // 0x0064 and 0x0032, becomes 100*0.0153=1.53 and 50.
                string valueString = datavalue.Substring(i * 8, 4);
                string devFrequency = datavalue.Substring(i * 8 + 4, 4);
                // Even indexes hold boxed doubles and odd indexes hold boxed ints; the caller's
                // (double) and (int) unboxing casts depend on this exact layout.
                this.DataList.Add(int.Parse(valueString,
                    System.Globalization.NumberStyles.HexNumber) * 0.0153);
                this.DataList.Add(int.Parse(devFrequency,
                    System.Globalization.NumberStyles.HexNumber));
            }
        }
    }

    //噪声数据命令处理
    public class Noise : CommandBase<RaldezaSession, StringRequestInfo>
    {
        /// <summary>
        /// Parameters are positional and indexes 0 to 9 are read, so a request with fewer than ten
        /// parameters throws here.
        /// </summary>
        public override void ExecuteCommand(RaldezaSession session, StringRequestInfo
            requestInfo)
        {
            string devtype = requestInfo.Parameters[0];
            string devCode_hex = requestInfo.Parameters[1];
            string pdu = requestInfo.Parameters[2];
            string devCode = requestInfo.Parameters[3];
            string devCheckCode = requestInfo.Parameters[4];
            string respFlag = requestInfo.Parameters[5];
            string operType = requestInfo.Parameters[6];
            string stationCode = requestInfo.Parameters[7];
            string devTags_pdu = requestInfo.Parameters[8];
            string fre = requestInfo.Parameters[9];

            // A frequency containing a hyphen makes the command reply with a bare HTTP 200 status
            // and close the session.
            if (fre.Contains("-"))
            {
                session.Send("HTTP/1.1 200 OK" + "\r\n" + "\r\n" + "\r\n");
                session.Close();
            }

            //设备类型
            string deviceType = "噪声记录仪";
            //设备操作类型
            string opeType = Common.getOpeTypeByPdu(operType);
            session.Logger.Info("AD接收数据:" + requestInfo.Body);
            session.Logger.Info("设备类型:" + deviceType);
            session.Logger.Info("操作类型:" + opeType);
            session.Logger.Info("会话:" + session.HubAddr + "," + session.SessionID);

            //设置命令
            if (opeType == "SetResponse")
            {
                // Set responses are acknowledged and end the command, so their tags are never
                // parsed.
                Common.sendSetResponse(session, devCode, "Noise");
                return;
            }

            //获取tag
            List<Tag> tags = Common.getTags(devTags_pdu, session);
            // These defaults reach sendMessage unchanged when no matching tag appears; if a tag
            // type repeats, the last one wins.
            string cellCollectDate = "";
            int cellValue = -1;
            int PCIValue = -1;
            int? RSRPValue = null;
            int? SNRValue = null;
            List<string> alarms = new List<string>();
            List<DatasJson> datas = new List<DatasJson>();
            List<string> configParams = new List<string>();
            //遍历tag
            foreach (Tag tempTag in tags)
            {
                //数据tag
                if (tempTag is UploadTag)
                {
                    UploadTag uploadTag = tempTag as UploadTag;
                    int bizType = uploadTag.BizType; //tag业务类型
                    switch (bizType)
                    {
                        //tag 噪声记录类
                        case 0x0004:
                            //根据Type做出不同的解释
                            NoiseTagHandler noiseTagHandler = new NoiseTagHandler();
                            noiseTagHandler.resolve(tempTag, session);
                            // The date comes from a SystemDateTag, so it is only present if that
                            // tag came earlier in the list; otherwise only the time text is
                            // converted.
                            DateTime dateTime = Convert.ToDateTime(cellCollectDate + " " + noiseTagHandler.CollectTime);
                            // Each pair of list entries is one reading, spaced Interval minutes
                            // apart; with Interval 15, reading i=2 is stamped 30 minutes after the
                            // collect time.
                            for (int i = 0; i < noiseTagHandler.DataList.Count / 2; i++)
                            {
                                DateTime readingTime = dateTime.AddMinutes(i * noiseTagHandler.Interval);
                                string uptime = readingTime.ToString("yyyyMMddHHmmss");
                                datas.Add(new NoiseDatasJson(uptime,
                                    (double)noiseTagHandler.DataList[i * 2], (int)noiseTagHandler.DataList[i * 2 + 1]));
                            }
                            break;
                        default:
                            session.Logger.Info("未知业务类型！");
                            break;
                    }
                    // Upload tags are fully handled by the switch, so the type checks below are
                    // skipped.
                    continue;
                }
                //cell
                if (tempTag != null && tempTag is CellTag)
                {
                    CellTag tempCell = (CellTag)tempTag;
                    cellValue = tempCell.Cell;
                    continue;
                }
                //PCI
                if (tempTag != null && tempTag is PCITag)
                {
                    PCITag tempPCI = (PCITag)tempTag;
                    PCIValue = tempPCI.PCI;
                    continue;
                }
                //RSRP
                if (tempTag != null && tempTag is RSRPTag)
                {
                    RSRPTag tempRSRP = (RSRPTag)tempTag;
                    RSRPValue = tempRSRP.RSRP;
                    continue;
                }
                //SNR
                if (tempTag != null && tempTag is SNRTag)
                {
                    SNRTag tempSNR = (SNRTag)tempTag;
                    SNRValue = tempSNR.SNR;
                    continue;
                }
                //systemTime
                if (tempTag != null && tempTag is SystemDateTag)
                {
                    SystemDateTag system = (SystemDateTag)tempTag;
                    cellCollectDate = system.CollectDate;
                    continue;
                }
                //噪声通道容错
                if (tempTag != null && tempTag is SensorException0Tag)
                {
                    SensorException0Tag error = tempTag as SensorException0Tag;
                    int value = error.state;
                    // State 0 means normal and produces no alarm.
                    if (value == 0)
                    {
                        continue;
                    }
                    // Both channels map through getNoiseAlarm to the same strings, so only the log
                    // line tells channel one from channel two.
                    alarms.Add(getNoiseAlarm(value));
                    session.Logger.Info("通道一发送容错信息：oid："
                        + tempTag.Oid + ";value:" + value);
                    continue;
                }
                //噪声通道容错
                if (tempTag != null && tempTag is SensorException1Tag)
                {
                    SensorException1Tag error = tempTag as SensorException1Tag;
                    int value = error.state;
                    if (value == 0)
                    {
                        continue;
                    }
                    alarms.Add(getNoiseAlarm(value));
                    session.Logger.Info("通道二发送容错信息：oid："
                        + tempTag.Oid + ";value:" + value);
                    continue;
                }
                //设备上电包
                if (tempTag != null && tempTag is SensorStartupTag)
                {
                    SensorStartupTag sensorStartup = tempTag as SensorStartupTag;
                    string IMEI = sensorStartup.IMEI;
                    string ICCID = sensorStartup.ICCID;
                    // IMEI and ICCID are appended in that order; each further startup tag adds
                    // another pair.
                    configParams.Add(IMEI);
                    configParams.Add(ICCID);
                    session.Logger.Info("设备开机上报，设备编号DEVCODE：" + devCode + " IMEI:" + IMEI
                        + " ICCID:" + ICCID);

                }
            }
            //协议数据上行
            Common.sendMessage(session, "Noise", devCode, cellValue, PCIValue, RSRPValue, SNRValue,
                alarms, datas, configParams);

            //心跳包 or 设备控制 响应下行
            byte[] pduByte = new byte[2];
            // The first byte comes from Common.getRespOperType, given the operation type and
            // whether the frequency is exactly "433"; the second byte is always 0x82.
            pduByte[0] = Common.getRespOperType(opeType, fre == "433");
            pduByte[1] = 0x82;
            Common.sendConfig(session, devCode, devCheckCode, fre, pduByte);

        }

        /// <summary>
        /// 噪声报警状态转换
        /// </summary>
        /// <param name="state"></param>
        /// <returns></returns>
        private string getNoiseAlarm(int state)
        {
            // Both callers skip state 0, so "NoiseNormal" is only reachable from a direct call;
            // any value above 2 maps to "NoiseUnknown".
            switch (state)
            {
                case 0:
                    return "NoiseNormal";
                case 1:
                    return "NoiseFail";
                case 2:
                    return "NoiseError";
                default:
                    return "NoiseUnknown";
            }
        }
    }
}
