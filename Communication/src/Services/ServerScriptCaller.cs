using System;
using System.Collections.Generic;
using System.IO;
using Common;

namespace Communication.Services
{
	/// <summary>
	/// Runs the unit's service scripts. Each call sends SCRIPT_START with the script's name as its
	/// first value and the script's arguments after it; firmware bytes go over the large-data
	/// socket, chunks as SEND_LARGE_DATA. The unit answers each with a bool "Result"; a script
	/// that fails outright answers with an exception.
	/// </summary>
	public static class ServerScriptCaller
	{
		/// <summary>
		/// Units below this version know only the old single-call firmware update.
		/// </summary>
		private const string NEW_UPDATE_FIRMWARE_COMMAND_VERSION = "4.0.0";
		private const string CHUNKED_UPDATE_FIRMWARE_VERSION = "4.1.0";

		public const string SCRIPT_NAME = "Script";
		public const string UPDATE_FIRMWARE_SCRIPT = "update_firmware";
		public const string UPDATE_FIRMWARE_START_SCRIPT = "update_firmware_start";
		public const string UPDATE_FIRMWARE_FINISH_SCRIPT = "update_firmware_finish";
		public const string UPDATE_IP_SCRIPT = "update_ip";

		/// <summary>
		/// An empty or unreadable version, as when the version query failed, counts as a current
		/// unit.
		/// </summary>
		public static bool IsServerWithOldUpdateFirmwareCommand(string serverVersion)
		{
			return IsVersionLessThan(serverVersion, NEW_UPDATE_FIRMWARE_COMMAND_VERSION);
		}

		public static bool ServerVersionStrictlyLessThan410(string serverVersion)
		{
			return IsVersionLessThan(serverVersion, CHUNKED_UPDATE_FIRMWARE_VERSION);
		}

		private static bool IsVersionLessThan(string serverVersion, string version)
		{
			Version parsed;
			return Version.TryParse(serverVersion, out parsed) && parsed < new Version(version);
		}

		/// <summary>
		/// Sends the whole firmware file with the old command, which also installs it.
		/// </summary>
		public static void UpdateFirmwareWithOldMethod(CommandPacketRouter router, string firmwareFile)
		{
			CallScript(router, true, UPDATE_FIRMWARE_SCRIPT,
				new DataValue(typeof(byte[]), "Data", File.ReadAllBytes(firmwareFile)));
		}

		/// <summary>
		/// Starts an update on a unit below 4.1, which takes the whole file at the start.
		/// </summary>
		public static bool OldUpdateFirmwareStart(CommandPacketRouter router, bool isDS2, string firmwareFile)
		{
			byte[] data = File.ReadAllBytes(firmwareFile);
			return CallScript(router, true, UPDATE_FIRMWARE_START_SCRIPT,
				new DataValue(typeof(bool), "IsDS2", isDS2),
				new DataValue(typeof(long), "Length", (long)data.Length),
				new DataValue(typeof(byte[]), "Data", data));
		}

		/// <summary>
		/// Starts an update of length bytes, which follow through UpdateFirmwareChunk.
		/// </summary>
		public static bool UpdateFirmwareStart(CommandPacketRouter router, bool isDS2, long length)
		{
			return CallScript(router, false, UPDATE_FIRMWARE_START_SCRIPT,
				new DataValue(typeof(bool), "IsDS2", isDS2),
				new DataValue(typeof(long), "Length", length));
		}

		public static bool UpdateFirmwareChunk(CommandPacketRouter router, bool isDS2, byte[] buffer, int length)
		{
			var data = new byte[length];
			Array.Copy(buffer, data, length);
			DataPacket answer = router.SendLarge(new DataPacket(Commands.SEND_LARGE_DATA, 0, 0, 0, false, new[]
			{
				new DataValue(typeof(bool), "IsDS2", isDS2),
				new DataValue(typeof(byte[]), "Data", data)
			}));
			return IsResultTrue(answer);
		}

		/// <summary>
		/// Has the unit install the firmware it received; this blocks until the unit answers,
		/// then fills the progress. A unit that cannot install it answers with an exception.
		/// </summary>
		public static void UpdateFirmwareFinish(CommandPacketRouter router, bool isDS2, bool reboot, ProgressState progress)
		{
			CallScript(router, false, UPDATE_FIRMWARE_FINISH_SCRIPT,
				new DataValue(typeof(bool), "IsDS2", isDS2),
				new DataValue(typeof(bool), "Reboot", reboot));
			progress.SetProgress(ProgressState.MAX_PROGRESS);
		}

		/// <summary>
		/// Gives the unit its new list of "ip/mask" addresses.
		/// </summary>
		public static void UpdateDiskSenseIP(CommandPacketRouter router, List<string> ips)
		{
			CallScript(router, false, UPDATE_IP_SCRIPT, new DataValue(typeof(string[]), "Ips", ips.ToArray()));
		}

		private static bool CallScript(CommandPacketRouter router, bool isLarge, string script, params DataValue[] arguments)
		{
			var values = new DataValue[arguments.Length + 1];
			values[0] = new DataValue(typeof(string), SCRIPT_NAME, script);
			arguments.CopyTo(values, 1);
			var packet = new DataPacket(Commands.SCRIPT_START, 0, 0, 0, false, values);
			return IsResultTrue(isLarge ? router.SendLarge(packet) : router.Send(packet));
		}

		private static bool IsResultTrue(DataPacket answer)
		{
			foreach (DataValue value in answer.DataValues)
			{
				if (value.Name == "Result") return (bool)value.Value;
			}
			throw new CommunicationException("No result in the answer to " + answer.CommandName);
		}
	}
}
