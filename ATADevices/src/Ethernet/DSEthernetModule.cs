using System;
using System.Collections.Generic;
using Communication;

namespace ATADevices.Ethernet
{
    /// <summary>
    /// The one connected DiskSense unit: its router and what it told about itself when it was
    /// initialized.
    /// </summary>
    public sealed class DSEthernetModule
    {
        private static readonly DSEthernetModule __Instance = new DSEthernetModule();

        private CommandPacketRouter __Router;
        private bool __IsForensicUnit;
        private bool __IsDiskSense2;

        private DSEthernetModule()
        {
        }

        public static DSEthernetModule Instance
        {
            get { return __Instance; }
        }

        public CommandPacketRouter Router
        {
            get { return __Router; }
        }

        public bool IsConnected
        {
            get { return __Router != null && __Router.IsConnected; }
        }

        public bool IsForensicUnit
        {
            get { return __IsForensicUnit; }
        }

        public bool IsDiskSense2
        {
            get { return __IsDiskSense2; }
        }

        /// <summary>
        /// Takes the connected router and asks the unit what kind it is.
        /// </summary>
        public void Initialize(CommandPacketRouter router)
        {
            __Router = router;
            DataPacket answer = Send(Commands.GET_SERVER_VERSION);
            __IsForensicUnit = (bool)ValueOf(answer, "IsForensic");
            __IsDiskSense2 = (bool)ValueOf(answer, "IsDiskSense2");
        }

        public void Stop()
        {
            __Router.Stop();
            __Router = null;
        }

        /// <summary>
        /// The unit's version as "major.minor.build".
        /// </summary>
        public string GetServerVersion()
        {
            return (string)ValueOf(Send(Commands.GET_SERVER_VERSION), "Version");
        }

        /// <summary>
        /// The unit's addresses, each as "ip/mask".
        /// </summary>
        public List<string> GetServerIps()
        {
            return new List<string>((string[])ValueOf(Send(Commands.GET_SERVER_IPS), "Ips"));
        }

        public string GetLastLogRecords()
        {
            return string.Join(Environment.NewLine, (string[])ValueOf(Send(Commands.LOG_GET_LAST_RECORDS), "Records"));
        }

        private DataPacket Send(string command)
        {
            if (__Router == null) throw new CommunicationException("Not connected to a DiskSense unit");
            return __Router.Send(new DataPacket(command, 0, 0, 0, false, new DataValue[0]));
        }

        private static object ValueOf(DataPacket answer, string name)
        {
            foreach (DataValue value in answer.DataValues)
            {
                if (value.Name == name) return value.Value;
            }
            throw new CommunicationException("No " + name + " in the answer to " + answer.CommandName);
        }
    }
}
