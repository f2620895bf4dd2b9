// Part of the cloud stand-in (see StandIn.cs): stands in for the NTP servers NTPServerRequest asks.
// It answers each 48-byte client request on 127.0.0.1 (UDP port 123) with this machine's clock as
// the receive and transmit timestamps (NTP v3/v4 server reply, stratum 1).
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace CloudStandIn
{
	sealed class Ntp : IDisposable
	{
		static readonly DateTime s_tEpoch = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);
		readonly UdpClient m_aUdp;

		Ntp(int nPort)
		{
			m_aUdp = new UdpClient(new IPEndPoint(IPAddress.Loopback, nPort));
			new Thread(Loop) { IsBackground = true, Name = "CloudStandIn NTP" }.Start();
		}

		public static Ntp Start(int nPort) { return new Ntp(nPort); }

		public void Dispose() { m_aUdp.Close(); }

		static void PutTime(byte[] v, int nAt, DateTime t)
		{
			TimeSpan d = t - s_tEpoch;
			ulong nSeconds = (ulong)(d.Ticks / TimeSpan.TicksPerSecond);
			ulong nFraction = (ulong)(d.Ticks % TimeSpan.TicksPerSecond) * 0x100000000UL / TimeSpan.TicksPerSecond;
			for (int i = 0; i < 4; i++)
			{
				v[nAt + i] = (byte)(nSeconds >> (24 - 8 * i));
				v[nAt + 4 + i] = (byte)(nFraction >> (24 - 8 * i));
			}
		}

		void Loop()
		{
			while (true)
			{
				IPEndPoint aFrom = new IPEndPoint(IPAddress.Any, 0);
				byte[] vIn;
				try { vIn = m_aUdp.Receive(ref aFrom); }
				catch (SocketException) { continue; }
				catch (ObjectDisposedException) { return; }
				if (vIn.Length < 48 || !StandIn.NtpAnswers)
					continue;
				DateTime tNow = DateTime.UtcNow;
				byte[] vOut = new byte[48];
				int nVersion = (vIn[0] >> 3) & 7;
				vOut[0] = (byte)(((nVersion == 0 ? 4 : nVersion) << 3) | 4); // no leap warning, server mode
				vOut[1] = 1;                                                   // stratum 1
				vOut[2] = vIn[2];                                              // poll
				vOut[3] = 0xEC;                                                // precision 2^-20 s
				vOut[12] = (byte)'L'; vOut[13] = (byte)'O'; vOut[14] = (byte)'C'; vOut[15] = (byte)'L';
				PutTime(vOut, 16, tNow);                                       // reference
				Array.Copy(vIn, 40, vOut, 24, 8);                              // originate = client's transmit
				PutTime(vOut, 32, tNow);                                       // receive
				PutTime(vOut, 40, DateTime.UtcNow);                            // transmit
				try { m_aUdp.Send(vOut, vOut.Length, aFrom); }
				catch (Exception) { }
			}
		}
	}
}
