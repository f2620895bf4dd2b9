using System;
using System.Net;
using System.Net.Sockets;

namespace Quatetec.Util
{
	/// <summary>
	/// Keeps the offset between network time and the device clock so later calls need no network
	/// round trip.
	/// </summary>
	public class NTPServerRequest
	{
		/// <summary>
		/// TimeSpan.MinValue marks that no offset has been obtained yet.
		/// </summary>
		private static TimeSpan m_diffToDevice = TimeSpan.MinValue;
		private static DateTime m_lastFailed = DateTime.MinValue;
		private static string m_sLastServer = "";

		private static string[] m_vServers = new string[]
		{
			"time2.google.com",
			"time3.google.com",
			"time1.google.com",
			"time4.google.com",
			"ntp.fujitsu.com"
		};

		private static void Update()
		{
			DateTime dtNet = GetNetworkTime();

			if (dtNet == DateTime.MinValue)
			{
				m_lastFailed = DateTime.UtcNow;
				return;
			}

			// Stored as an offset rather than an absolute time so it stays valid as the device
			// clock advances.
			m_diffToDevice = dtNet - DateTime.UtcNow;
		}

		public static DateTime Get()
		{
			// After a failed lookup, servers are queried again only once 20 minutes have passed,
			// so repeated calls stay fast offline.
			if (m_diffToDevice == TimeSpan.MinValue && DateTime.UtcNow > m_lastFailed + TimeSpan.FromMinutes(20))
			{
				Update();
			}

			if (m_diffToDevice != TimeSpan.MinValue)
				return DateTime.UtcNow + m_diffToDevice;

			// Without a known offset the device's own UTC time is returned.
			return DateTime.UtcNow;
		}

		/// <summary>
		/// Servers are tried in array order; the first one that answers wins, and DateTime.MinValue
		/// means all failed.
		/// </summary>
		public static DateTime GetNetworkTime()
		{
			for (int i = 0; i < m_vServers.Length; i++)
			{
				string sServer = m_vServers[i];

				DateTime dt = GetNetworkTime(DateTime.MinValue, sServer);

				if (dt != DateTime.MinValue)
				{
					m_sLastServer = sServer;
					return dt;
				}
			}

			return DateTime.MinValue;
		}

		/// <summary>
		/// Any DNS, socket or timeout failure yields dtDefault instead of throwing.
		/// </summary>
		public static DateTime GetNetworkTime(DateTime dtDefault, string sServer)
		{
			//preparing a 48 byte request
			var ntpData = new byte[48];

			//NTP request header first byte is 27 in decinmal, 0x1B
			ntpData[0] = 0x1B;

			try
			{
				//hard coded to port number 123 since NTP uses this port
				IPEndPoint ipEndPoint = new IPEndPoint(Array.Find(Dns.GetHostEntry(sServer).AddressList, a => a.AddressFamily == AddressFamily.InterNetwork), 123);

				using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
				{
					socket.Connect(ipEndPoint);

					//stops code hang if NTP is blocked
					socket.ReceiveTimeout = 3000;

					socket.Send(ntpData);
					socket.Receive(ntpData);
					socket.Close();
				}

				//Offset to get to the "Transmit Timestamp" field (time at which the reply departed the
				//server for the client, in 64-bit timestamp format."
				const byte serverReplyTime = 40;

				//Get the seconds part
				ulong intPart = BitConverter.ToUInt32(ntpData, serverReplyTime);

				//Get the seconds fraction
				ulong fractPart = BitConverter.ToUInt32(ntpData, serverReplyTime + 4);

				//Convert From big-endian to little-endian
				intPart = SwapEndianness(intPart);
				fractPart = SwapEndianness(fractPart);

				// The fraction is in units of 2^-32 seconds; e.g. fraction 0x80000000 gives 500
				// ms.
				ulong milliseconds = (intPart * 1000) + ((fractPart * 1000) / 0x100000000L);

				//**UTC** time
				DateTime networkDateTime = (new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc)).AddMilliseconds(milliseconds).ToUniversalTime();

				return networkDateTime;
			}
			catch (Exception)
			{
				return dtDefault;
			}
		}

		/// <summary>
		/// Reverses the four bytes of the low 32 bits, turning the network-order field into a host
		/// value on a little-endian device.
		/// </summary>
		static uint SwapEndianness(ulong x)
		{
			return (uint)(((x & 0x000000ff) << 24) + ((x & 0x0000ff00) << 8) + ((x & 0x00ff0000) >> 8) + ((x & 0xff000000) >> 24));
		}
	}
}
