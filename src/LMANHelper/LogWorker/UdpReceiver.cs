/*
 * Receives and sends UDP datagrams for one of three roles chosen at construction. StartReceive
 * arms an asynchronous receive whose callback re-arms itself and passes each datagram to the
 * handler for the role. Raw syslog from configured sources is archived as timestamped lines and
 * parsed by brand, while management client and server packets are checked against their length
 * header and raised as events. Every packet built here is one type byte, a four-byte BitConverter
 * length, then the payload. Archived lines collect in a list shared by receive callbacks and
 * StopReceive, guarded by a mutex, and are flushed to files handed to the IpLogImzalayici service.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using LMANHelper.Parser;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.ServiceProcess;
using LMANHelper.MultiLanguageHelper;
using System.Threading;

namespace LMANHelper.LogWorker
{
    /// <summary>
    /// Each value is the first byte of a packet; MessageHandlerForClient acts on 1, 5, 6 and 7 and
    /// MessageHandlerForServer on 2, 3, 4 and 7, so a type sent to the other role is ignored.
    /// </summary>
    public enum MessageTypes : byte
    {
        StandartSyslogMessage = 1, HearthBeatMessage = 2, ClientConnectMessage = 3, ClientDisconnectMessage = 4,
        ServerConnectMessage = 5, ServerDisconnectMessage = 6, AuditMessage = 7
    }
    /// <summary>
    /// Written as the first payload byte of an audit packet, right after the five-byte header.
    /// </summary>
    public enum AuditType : byte { MACConfirmation = 1 }


     /// <summary>
     /// Chooses the handler MessageHandler calls; Source also turns on sender filtering and line
     /// archiving.
     /// </summary>
     public enum ReceiverTypes { Source = 1, ManagementClient = 2, ManagementServer = 3 };
    public class UdpReceiver
    {
        public int Port { get; private set; }

        public bool MACAddressConfirmed { get; private set; }

        /// <summary>
        /// Bound to Port by both constructors and used for receiving and sending, so outgoing
        /// packets leave from the listening port.
        /// </summary>
        private UdpClient udp;
        public ReceiverTypes recType;
        public Parser.Parser parser = new Parser.Parser();

        public event EventHandler<StandartSyslog> SyslogMessageReceived;
        public event EventHandler HearthBeatMessageReceived;
        public event EventHandler ClientConnectMessageReceived;
        public event EventHandler ClientDisconnectMessageReceived;
        public event EventHandler ServerConnectMessageReceived;
        public event EventHandler ServerDisconnectMessageReceived;
        public event EventHandler<string> ErrorMessage;
        public event EventHandler<byte[]> AuditMessageReceived;
        /// <summary>
        /// Timestamped raw lines waiting to be archived; MessageHandlerForSource and WriteToFile
        /// change it while holding mut.
        /// </summary>
        private List<string> pendingLines = new List<string>();
        /// <summary>
        /// A Mutex can be taken again by the thread that owns it, which lets WriteToFile wait on it
        /// while its caller already holds it; each WaitOne needs a matching ReleaseMutex.
        /// </summary>
        private System.Threading.Mutex mut = new System.Threading.Mutex();

        /// <summary>
        /// Only the port of the given entry is used; its address is not.
        /// </summary>
        public UdpReceiver(ConfigParameters.IPAndPort ipAndPort, ReceiverTypes rec)
        {
            Port = ipAndPort.Port;
            this.recType = rec;
            udp = new UdpClient(Port);
        }

        /// <summary>
        /// Binds to the configured syslog server port.
        /// </summary>
        public UdpReceiver(ReceiverTypes rec)
        {
            Port = Configurations.con.SyslogServerPort;
            this.recType = rec;
            udp = new UdpClient(Port);
        }

        /// <summary>
        /// One receive is outstanding at a time; OnDataReceived arms the next.
        /// </summary>
        public void StartReceive()
        {
            udp.BeginReceive(OnDataReceived, udp);
        }

        private void OnDataReceived(IAsyncResult ar)
        {

            // EndReceive overwrites this placeholder with the sender's address and port.
            IPEndPoint ip = new IPEndPoint(IPAddress.Any, Port);
            try
            {
                var bytes = udp.EndReceive(ar, ref ip);
                // Re-arming before handling lets the next datagram arrive while this one is
                // processed, so handlers can run at the same time on different callback threads.
                udp.BeginReceive(OnDataReceived, udp);

                if (recType == ReceiverTypes.Source)
                {
                    // Datagrams from addresses not in SourcesToListen are dropped; an address
                    // listed twice is handled once per entry.
                    foreach (var ipAndPort in Configurations.con.SourcesToListen)
                    {
                        if (ipAndPort.IPAddress == ip.Address.ToString())
                        {
                            MessageHandler(ipAndPort, bytes);
                        }
                    }
                }
                else
                {
                    // Management handlers take no source entry.
                    MessageHandler(null, bytes);
                }

            }
            catch (ObjectDisposedException) { }
            catch (SocketException s)
            {
                // A failed receive, such as a reset reported for an earlier send, is re-armed.
                Helper.LogIt(this, s.ToString() + ip.ToString());
                StartReceive();
            }
            catch (Exception e)
            {
                // Receiving continues if the error came from a handler, since the loop was
                // re-armed above; an error from EndReceive itself ends it.
                Helper.LogIt(this, e.ToString() + ip.ToString());
            }
        }


        private void MessageHandler(ConfigParameters.IPAndPort ip, byte[] rawData)
        {
            switch (recType)
            {
                case ReceiverTypes.Source:
                    MessageHandlerForSource(ip, rawData);
                    break;
                case ReceiverTypes.ManagementClient:
                    MessageHandlerForClient(rawData);
                    break;
                case ReceiverTypes.ManagementServer:
                    MessageHandlerForServer(rawData);
                    break;
                default: break;
            }
        }


        private void MessageHandlerForSource(ConfigParameters.IPAndPort ip, byte[] rawData)
        {
            // Encoding.ASCII turns bytes above 127 into '?'.
            var msgAsStr = System.Text.Encoding.ASCII.GetString(rawData);

            mut.WaitOne();
            // Line layout is local time, four spaces, source address, four spaces, raw message.
            pendingLines.Add(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "    " + ip.IPAddress + "    " + msgAsStr);
            // The flush starts at one line over the limit: with a limit of 1000, the 1001st line
            // calls WriteToFile, which archives 1000 lines and keeps the last one.
            if (pendingLines.Count > Configurations.con.TimeStampMaxLineCountForFile)
                WriteToFile();
            mut.ReleaseMutex();


            StandartSyslog ss = null;

            // Checks are case-insensitive and ordered: a Sundray brand wins before the HSP500
            // model is examined, then Draytek; any other source leaves ss null.
            if (ip.ServerBrand.ToLower() == "Sundray".ToLower())
            {
                ss = parser.ParseToStandartFormat_SundrayNAC_2(msgAsStr);
            }
            else if (ip.ServerBrandModel.ToLower() == "HSP500".ToLower())
            {
                ss = parser.ParseToStandartFormat_HSP500(msgAsStr);
            }
            else if (ip.ServerBrand.ToLower() == "Draytek".ToLower())
            {
                ss = parser.ParseToStandartFormat_Draytek(msgAsStr);

            }


            // Unparsed messages are still archived above but raise no event.
            if (ss == null)
            {
                Helper.LogIt(MLangHelper.GetTranslate("MessageHandlerForSource_ParseUnsuccessfull") + msgAsStr);
                return;
            }
            // Name and address come from the configured entry, not from the message text.
            ss.ServerName = ip.ServerName;
            ss.ServerAddress = ip.IPAddress;


            // No event is raised until Helper.isStarted is set, though archiving still happens.
            if (Helper.isStarted)
            {
                SyslogMessageReceived?.Invoke(this, ss);
            }

        }

        private void MessageHandlerForClient(byte[] rawData)
        {
            try
            {
                // Datagrams shorter than five bytes throw here or in ToInt32 and end in the catch
                // below.
                byte msgtype = rawData[0];
                int length = BitConverter.ToInt32(rawData, 1);

                // A length that does not match the payload drops the packet without a report,
                // unlike the server handler.
                if (length != rawData.Length - 5) return;

                if (msgtype == (byte)MessageTypes.StandartSyslogMessage)
                {
                    // Strips the five-byte header; after the check above, tmpMsg holds exactly
                    // length bytes.
                    byte[] tmpMsg = new byte[rawData.Length - 5];
                    Buffer.BlockCopy(rawData, 5, tmpMsg, 0, length);

                    StandartSyslog syslog = parser.DeserializeSyslogFromByteArray(tmpMsg);
                    SyslogMessageReceived?.Invoke(this, syslog);
                }

                if (msgtype == (byte)MessageTypes.AuditMessage)
                {
                    // Audit listeners get the whole packet, header included, so the audit type is
                    // at index 5 and any text starts at 6.
                    AuditMessageReceived?.Invoke(this, rawData);
                }

                if (msgtype == (byte)MessageTypes.ServerConnectMessage)
                {
                    ServerConnectMessageReceived?.Invoke(this, null);
                }
                if (msgtype == (byte)MessageTypes.ServerDisconnectMessage)
                {
                    ServerDisconnectMessageReceived?.Invoke(this, null);
                }



            }
            catch (Exception e)
            {
                Helper.LogIt(e.ToString());
                ErrorMessage?.Invoke(this, e.ToString());
            }
        }

        private void MessageHandlerForServer(byte[] rawData)
        {
            try
            {
                byte msgtype = rawData[0];
                int count = BitConverter.ToInt32(rawData, 1);
                // Control packets from the Send methods carry a count of 1 in a six-byte packet,
                // so they pass this check.
                if (count != (rawData.Length - 5))
                {
                    Helper.LogIt("LMANService " + MLangHelper.GetTranslate("LMANService_DataIsBroken"));
                    ErrorMessage?.Invoke(this, MLangHelper.GetTranslate("LMANService_DataIsBroken"));
                    return;
                }

                if (msgtype == (byte)MessageTypes.HearthBeatMessage)
                {
                    HearthBeatMessageReceived?.Invoke(this, null);
                }
                if (msgtype == (byte)MessageTypes.AuditMessage)
                {
                    AuditMessageReceived?.Invoke(this, rawData);
                }
                if (msgtype == (byte)MessageTypes.ClientConnectMessage)
                {
                    ClientConnectMessageReceived?.Invoke(this, null);
                }
                if (msgtype == (byte)MessageTypes.ClientDisconnectMessage)
                {
                    ClientDisconnectMessageReceived?.Invoke(this, null);
                }
            }
            catch (Exception e)
            {
                Helper.LogIt(e.ToString());
                this.ErrorMessage?.Invoke(this, e.ToString());
            }


        }

        /// <summary>
        /// Callers already hold mut, so the WaitOne inside only raises the owner's count.
        /// </summary>
        private void WriteToFile()
        {
            try
            {
                mut.WaitOne();
                // The IpLogImzalayici service is stopped first and started again only once the
                // archive file is written.
                if (Helper.IpLogImzalayiciServiceStatus != ServiceControllerStatus.Stopped) Helper.killIPLogImzalayici();

                if (!System.IO.Directory.Exists(Configurations.con.TimeStampLogFilePath))  
                    System.IO.Directory.CreateDirectory(Configurations.con.TimeStampLogFilePath);

                // The folder and name are joined with no separator, so TimeStampLogFilePath must
                // end with one; WriteAllLines replaces any file already having that name.
                var path = "Archive_" + DateTime.Now.ToString(Configurations.con.TimeStampLogFilePattern) + ".txt";

                // Writes exactly one limit's worth when enough lines wait, otherwise, as when
                // called from StopReceive, everything left.
                if (pendingLines.Count >= Configurations.con.TimeStampMaxLineCountForFile)
                {
                    System.IO.File.WriteAllLines(Configurations.con.TimeStampLogFilePath + path, pendingLines.GetRange(0, Configurations.con.TimeStampMaxLineCountForFile).ToArray());
                    pendingLines.RemoveRange(0, Configurations.con.TimeStampMaxLineCountForFile);
                }

                else
                {
                    System.IO.File.WriteAllLines(Configurations.con.TimeStampLogFilePath + path, pendingLines.ToArray());
                    pendingLines.Clear();
                }

                Helper.startService("IpLogImzalayici");
                System.Threading.Thread.Sleep(100);
                Helper.startIpLogImzaClient();

                // File.Copy without overwrite throws if the target already exists; the catch then
                // logs it and the local file stays.
                System.IO.File.Copy(Configurations.con.TimeStampLogFilePath + path, Configurations.con.TIBApplicationLogFolderPath + "\\" + path);
                System.IO.File.Delete(Configurations.con.TimeStampLogFilePath + path);

                // If the restarted service is running a timestamp is requested at once; otherwise
                // the service is killed and started again, with 100 ms pauses, before requesting
                // it.
                if (Helper.IpLogImzalayiciServiceStatus == ServiceControllerStatus.Running)
                {
                    Helper.ManuelTimeStamp();
                }
                else
                {
                    Helper.killIPLogImzalayici();
                    System.Threading.Thread.Sleep(100);
                    Helper.startService("IpLogImzalayici");
                    System.Threading.Thread.Sleep(100);
                    Helper.startIpLogImzaClient();
                    System.Threading.Thread.Sleep(100);
                    Helper.ManuelTimeStamp();
                }


            }
            catch (Exception e)
            {
                Helper.LogIt(e.ToString());
            }
            finally
            {
                // Releasing in finally keeps the mutex count balanced when the write or a service
                // call fails.
                mut.ReleaseMutex();
            }

        }

        /// <summary>
        /// Frames a syslog entry as UTF-8 JSON behind the type and length header that
        /// MessageHandlerForClient expects, and sends it to the configured UI client.
        /// </summary>
        public void SendToClient(StandartSyslog log)
        {
            List<byte> packetBytes = new List<byte>();

            byte msgtype = (byte)MessageTypes.StandartSyslogMessage;

            var json = parser.SerializeSyslogMessage(log);


            byte[] rawData = System.Text.Encoding.UTF8.GetBytes(json);

            // The length is in bytes, not characters, since UTF-8 can use several bytes per
            // character.
            byte[] count = BitConverter.GetBytes(rawData.Length);

            packetBytes.Add(msgtype);
            packetBytes.AddRange(count);

            packetBytes.AddRange(rawData);

            var packetArr = packetBytes.ToArray();
            packetBytes.Clear();

            try
            {
                udp.Send(packetArr, packetArr.Length, Configurations.con.UIClient.IPAddress, Configurations.con.UIClient.Port);
            }
            catch (Exception e)
            {
                Helper.LogIt(e.ToString());
            }

        }

        public void StopReceive()
        {
            if (pendingLines.Count > 0) //eger dosyaya kaydedilmemis dataya karisirsa kaydettiriyoruz..
            {
                mut.WaitOne();
                WriteToFile();
                mut.ReleaseMutex();
            }
            // Closing ends the outstanding receive; its EndReceive then throws
            // ObjectDisposedException, which OnDataReceived ignores.
            udp.Close();
        }

        /// <summary>
        /// Control packets carry a length of 1 and repeat the type byte as payload: a client
        /// connect is the six bytes 3, 1, 0, 0, 0, 3 on a little-endian machine.
        /// </summary>
        public void SendClientConnectMessage(ConfigParameters.IPAndPort serverAddress)
        {
            List<byte> packetBytes = new List<byte>();

            byte msgtype = (byte)MessageTypes.ClientConnectMessage;

            byte[] count = BitConverter.GetBytes(1);
            packetBytes.Add(msgtype);
            packetBytes.AddRange(count);
            packetBytes.Add(msgtype);

            var packetArr = packetBytes.ToArray();

            try
            {
                udp.Send(packetArr, packetArr.Length, serverAddress.IPAddress, serverAddress.Port);
            }
            catch (Exception e)
            {
                Helper.LogIt(e.ToString());
                ErrorMessage?.Invoke(this, e.ToString());
            }

        }
        /// <summary>
        /// Same six-byte layout with type 4, acted on by a ManagementServer receiver.
        /// </summary>
        public void SendClientDisconnectMessage(ConfigParameters.IPAndPort serverAddress)
        {
            List<byte> packetBytes = new List<byte>();

            byte msgtype = (byte)MessageTypes.ClientDisconnectMessage;

            byte[] count = BitConverter.GetBytes(1);
            packetBytes.Add(msgtype);
            packetBytes.AddRange(count);
            packetBytes.Add(msgtype);

            var packetArr = packetBytes.ToArray();

            try
            {
                udp.Send(packetArr, packetArr.Length, serverAddress.IPAddress, serverAddress.Port);
            }
            catch (Exception e)
            {
                Helper.LogIt(e.ToString());
                ErrorMessage?.Invoke(this, e.ToString());
            }
        }
        /// <summary>
        /// Same six-byte layout with type 5, acted on by a ManagementClient receiver.
        /// </summary>
        public void SendServerConnectMessage(ConfigParameters.IPAndPort clientAddress)
        {
            List<byte> packetBytes = new List<byte>();

            byte msgtype = (byte)MessageTypes.ServerConnectMessage;

            byte[] count = BitConverter.GetBytes(1);
            packetBytes.Add(msgtype);
            packetBytes.AddRange(count);
            packetBytes.Add(msgtype);

            var packetArr = packetBytes.ToArray();

            try
            {
                udp.Send(packetArr, packetArr.Length, clientAddress.IPAddress, clientAddress.Port);
            }
            catch (Exception e)
            {
                Helper.LogIt(e.ToString());
                ErrorMessage?.Invoke(this, e.ToString());
            }
        }
        /// <summary>
        /// Same six-byte layout with type 6, acted on by a ManagementClient receiver.
        /// </summary>
        public void SendServerDisconnectMessage(ConfigParameters.IPAndPort clientAddress)
        {
            List<byte> packetBytes = new List<byte>();

            byte msgtype = (byte)MessageTypes.ServerDisconnectMessage;

            byte[] count = BitConverter.GetBytes(1);
            packetBytes.Add(msgtype);
            packetBytes.AddRange(count);
            packetBytes.Add(msgtype);

            var packetArr = packetBytes.ToArray();

            try
            {
                udp.Send(packetArr, packetArr.Length, clientAddress.IPAddress, clientAddress.Port);
            }
            catch (Exception e)
            {
                Helper.LogIt(e.ToString());
                ErrorMessage?.Invoke(this, e.ToString());
            }
        }
        /// <summary>
        /// Same six-byte layout with type 2, acted on by a ManagementServer receiver.
        /// </summary>
        public void SendHearthBeatMessage(ConfigParameters.IPAndPort clientAddress)
        {
            List<byte> packetBytes = new List<byte>();

            byte msgtype = (byte)MessageTypes.HearthBeatMessage;

            byte[] count = BitConverter.GetBytes(1);
            packetBytes.Add(msgtype);
            packetBytes.AddRange(count);
            packetBytes.Add(msgtype);

            var packetArr = packetBytes.ToArray();

            try
            {
                udp.Send(packetArr, packetArr.Length, clientAddress.IPAddress, clientAddress.Port);
            }
            catch (Exception e)
            {
                Helper.LogIt(e.ToString());
                ErrorMessage?.Invoke(this, e.ToString());
            }
        }

        /// <summary>
        /// The text is sent only for MACConfirmation, otherwise the ASCII word null; the type byte
        /// written is always MACConfirmation.
        /// </summary>
        public void SendAuditMessage(ConfigParameters.IPAndPort client, AuditType audit, string auditMessage)
        {
            List<byte> packetBytes = new List<byte>();

            string msgAsString = "null";
            if (audit == AuditType.MACConfirmation) //eger client MAC'ını confirm ediyorsa
            {
                msgAsString = auditMessage;
            }

            var msgAsBytes = Encoding.ASCII.GetBytes(msgAsString);

            byte msgType = (byte)MessageTypes.AuditMessage;
            // The length counts the audit type byte too: for the text "AB" it is 3 and the packet
            // is the 8 bytes 7, 3, 0, 0, 0, 1, 'A', 'B'.
            byte[] msgLength = BitConverter.GetBytes(msgAsBytes.Length + 1);
            byte auditType = (byte)AuditType.MACConfirmation;

            packetBytes.Add(msgType);
            packetBytes.AddRange(msgLength);
            packetBytes.Add(auditType);
            packetBytes.AddRange(msgAsBytes);

            var packet = packetBytes.ToArray();

            try
            {
                udp.Send(packet, packet.Length, client.IPAddress, client.Port);
            }
            catch (Exception e)
            {
                Helper.LogIt(e.ToString());
                ErrorMessage?.Invoke(this, e.ToString());
            }
        }

    }



}
