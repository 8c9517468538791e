// Stand-in for the DiskSense unit, a device that cannot be had here. It listens on 127.0.0.1 on the
// command ports (SOCKET_POOL_BASE_PORT_NUMBER and the 7 after it) and on DEFAULT_LARGE_PORT, speaks
// the framing of Communication (TcpPacketHeader + BinaryDataFormatter) and answers the commands
// DSEthernetUpdate sends from its own state: version and kind, IP list, firmware and log.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Communication;
using Communication.Services;
using Communication.Tcp;

namespace DiskSenseUnit
{
    public class Unit
    {
        private const int POOL_PORT_COUNT = 8;
        private const int LOG_RECORDS_ANSWERED = 20;

        private readonly List<TcpListener> __Listeners = new List<TcpListener>();
        private readonly List<TcpClient> __Clients = new List<TcpClient>();
        private readonly BinaryDataFormatter __Formatter = new BinaryDataFormatter();
        private MemoryStream __Firmware;
        private long __FirmwareLength;

        public string Version { get; set; } = "4.6.0";
        public bool IsForensic { get; set; } = true;
        public bool IsDiskSense2 { get; set; }
        /// <summary>
        /// The largest firmware the unit has room for.
        /// </summary>
        public long Capacity { get; set; } = 256L << 20;
        public List<string> Ips { get; set; } = new List<string> { "127.0.0.1/255.0.0.0" };
        public List<string> Log { get; } = new List<string>();
        /// <summary>
        /// Connections accepted so far, on all ports.
        /// </summary>
        public int Connections { get; private set; }

        public void Start()
        {
            var ports = Enumerable.Range(CommunicationConstants.SOCKET_POOL_BASE_PORT_NUMBER, POOL_PORT_COUNT).ToList();
            ports.Add(CommunicationConstants.DEFAULT_LARGE_PORT);
            foreach (int port in ports)
            {
                var listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
                __Listeners.Add(listener);
                new Thread(() => Accept(listener)) { IsBackground = true }.Start();
            }
            AddLog("Unit started, firmware " + Version);
        }

        public void Stop()
        {
            lock (__Clients)
            {
                foreach (TcpListener listener in __Listeners) listener.Stop();
                foreach (TcpClient client in __Clients) client.Close();
                __Listeners.Clear();
                __Clients.Clear();
            }
        }

        private void Accept(TcpListener listener)
        {
            try
            {
                for (;;)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    // Closing with a reset leaves no TIME_WAIT, so a unit started next can bind the
                    // ports again (ReuseAddress would let two units share them under Mono).
                    client.LingerState = new LingerOption(true, 0);
                    lock (__Clients)
                    {
                        __Clients.Add(client);
                        Connections++;
                    }
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
            {
                // The listener was stopped.
            }
        }

        private void Serve(TcpClient client)
        {
            var header = new byte[TcpPacketHeader.Size];
            try
            {
                NetworkStream stream = client.GetStream();
                while (ReadFully(stream, header))
                {
                    var data = new byte[TcpPacketHeader.ReadFrom(header).Length];
                    if (!ReadFully(stream, data)) break;
                    DataPacket request = __Formatter.Deserialize(data);
                    DataPacket answer;
                    try
                    {
                        lock (this) answer = Answer(request);
                    }
                    catch (Exception e)
                    {
                        AddLog("Error: " + e.Message);
                        answer = new DataPacket(request.CommandName, 0, 0, 0, true, new[] { new DataValue(typeof(string), "Message", e.Message) });
                    }
                    byte[] reply = __Formatter.Serialize(answer);
                    new TcpPacketHeader(reply.Length, Crc32Calculator.ProcessSimpleSum(reply)).WriteTo(header);
                    stream.Write(header, 0, header.Length);
                    stream.Write(reply, 0, reply.Length);
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is CommunicationException)
            {
            }
            finally
            {
                client.Close();
            }
        }

        private static bool ReadFully(Stream stream, byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = stream.Read(buffer, read, buffer.Length - read);
                if (n == 0) return false;
                read += n;
            }
            return true;
        }

        private DataPacket Answer(DataPacket request)
        {
            switch (request.CommandName)
            {
                case Commands.GET_SERVER_VERSION:
                    return Reply(request, Value("Version", Version), Value("IsForensic", IsForensic), Value("IsDiskSense2", IsDiskSense2));
                case Commands.GET_SERVER_IPS:
                    return Reply(request, Value("Ips", Ips.ToArray()));
                case Commands.LOG_GET_LAST_RECORDS:
                    return Reply(request, Value("Records", Log.Skip(Math.Max(0, Log.Count - LOG_RECORDS_ANSWERED)).ToArray()));
                case Commands.SEND_LARGE_DATA:
                    return Reply(request, Value("Result", ReceiveFirmware((byte[])Arg(request, "Data"))));
                case Commands.SCRIPT_START:
                    return Reply(request, Value("Result", RunScript(request)));
                default:
                    throw new NotSupportedException("Unknown command " + request.CommandName);
            }
        }

        private bool RunScript(DataPacket request)
        {
            string script = (string)Arg(request, ServerScriptCaller.SCRIPT_NAME);
            switch (script)
            {
                case ServerScriptCaller.UPDATE_IP_SCRIPT:
                    Ips = ((string[])Arg(request, "Ips")).ToList();
                    AddLog("IP addresses set to " + string.Join(", ", Ips));
                    return true;
                case ServerScriptCaller.UPDATE_FIRMWARE_START_SCRIPT:
                    return StartFirmware((long)Arg(request, "Length"))
                        && (Arg(request, "Data") == null || ReceiveFirmware((byte[])Arg(request, "Data")));
                case ServerScriptCaller.UPDATE_FIRMWARE_FINISH_SCRIPT:
                    InstallFirmware();
                    return true;
                case ServerScriptCaller.UPDATE_FIRMWARE_SCRIPT:
                    // The old command: the whole firmware in one call, installed at once.
                    var data = (byte[])Arg(request, "Data");
                    if (!StartFirmware(data.Length) || !ReceiveFirmware(data)) throw new InvalidDataException("Firmware refused");
                    InstallFirmware();
                    return true;
                default:
                    throw new NotSupportedException("Unknown script " + script);
            }
        }

        private bool StartFirmware(long length)
        {
            __Firmware = null;
            if (length <= 0 || length > Capacity)
            {
                AddLog("Firmware update refused: " + length + " bytes do not fit in " + Capacity + " bytes");
                return false;
            }
            __Firmware = new MemoryStream();
            __FirmwareLength = length;
            AddLog("Firmware update started, " + length + " bytes");
            return true;
        }

        private bool ReceiveFirmware(byte[] data)
        {
            if (__Firmware == null)
            {
                AddLog("Firmware data refused: no update started");
                return false;
            }
            if (__Firmware.Length + data.Length > __FirmwareLength)
            {
                AddLog("Firmware data refused: more than the " + __FirmwareLength + " bytes announced");
                __Firmware = null;
                return false;
            }
            __Firmware.Write(data, 0, data.Length);
            return true;
        }

        private void InstallFirmware()
        {
            if (__Firmware == null || __Firmware.Length != __FirmwareLength)
            {
                throw new InvalidDataException("Firmware incomplete: " + (__Firmware?.Length ?? 0) + " of " + __FirmwareLength + " bytes received");
            }
            string versionPath = IsDiskSense2 ? "home/torvirix/ds/Version" : "root/ds/Version";
            __Firmware.Position = 0;
            try
            {
                using (var archive = new ZipArchive(__Firmware, ZipArchiveMode.Read))
                using (var reader = new StreamReader((archive.GetEntry(versionPath) ?? throw new InvalidDataException("No " + versionPath + " in the firmware")).Open()))
                {
                    Version = reader.ReadToEnd().Trim();
                }
            }
            finally
            {
                __Firmware = null;
            }
            AddLog("Firmware updated to " + Version);
        }

        private void AddLog(string record)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + record;
            Console.WriteLine(line);
            lock (Log) Log.Add(line);
        }

        private static object Arg(DataPacket request, string name)
        {
            return request.DataValues.FirstOrDefault(value => value.Name == name)?.Value;
        }

        private static DataValue Value(string name, object value)
        {
            return new DataValue(value.GetType(), name, value);
        }

        private static DataPacket Reply(DataPacket request, params DataValue[] values)
        {
            return new DataPacket(request.CommandName, request.ControllerIndex, request.ChannelIndex, request.DeviceIndex, false, values);
        }
    }
}
