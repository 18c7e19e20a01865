// Stand-in for the engine's legacy networking front (Network) and its enums: a server listens on a
// TCP port of this machine, clients connect by address; the work is done by StandIn.NetTransport.
// No NAT facilitator exists here: its address is kept but never contacted, so a connection by GUID
// fails as one through an unreachable facilitator does.
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using StandIn;

namespace UnityEngine
{
	public static class Network
	{
		public static string natFacilitatorIP;
		public static int natFacilitatorPort;

		public static NetworkPlayer player
		{
			get { return NetTransport.Self; }
		}

		public static bool isServer
		{
			get { return NetTransport.IsServer; }
		}

		public static NetworkConnectionError InitializeServer(int connections, int listenPort, bool useNat)
		{
			return NetTransport.Listen(connections, listenPort);
		}

		public static NetworkConnectionError Connect(string IP, int remotePort)
		{
			return NetTransport.Connect(IP, remotePort);
		}

		/// <summary>A connection by GUID goes through the NAT facilitator, which cannot be reached.</summary>
		public static NetworkConnectionError Connect(string GUID)
		{
			return NetTransport.ConnectThroughFacilitator();
		}

		public static void Disconnect()
		{
			NetTransport.Disconnect();
		}

		public static void CloseConnection(NetworkPlayer target, bool sendDisconnectionNotification)
		{
			NetTransport.CloseConnection(target, sendDisconnectionNotification);
		}

		/// <summary>True when one of this machine's interfaces has a public IPv4 address.</summary>
		public static bool HavePublicAddress()
		{
			try
			{
				foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
				{
					if (ni.OperationalStatus != OperationalStatus.Up)
						continue;
					foreach (UnicastIPAddressInformation info in ni.GetIPProperties().UnicastAddresses)
					{
						if (info.Address.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(info.Address))
							continue;
						byte[] b = info.Address.GetAddressBytes();
						bool isPrivate = b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] < 32) || (b[0] == 192 && b[1] == 168)
							|| (b[0] == 169 && b[1] == 254) || (b[0] == 100 && b[1] >= 64 && b[1] < 128);
						if (!isPrivate)
							return true;
					}
				}
			}
			catch (NetworkInformationException)
			{
			}
			return false;
		}
	}

	public enum NetworkConnectionError
	{
		NoError,
		CreateSocketOrThreadFailure,
		EmptyConnectTarget,
		ConnectionFailed,
		AlreadyConnectedToAnotherServer,
		TooManyConnectedPlayers,
	}

	public enum NetworkDisconnection
	{
		LostConnection,
		DisconnectedOK,
	}

	public enum NetworkStateSynchronization
	{
		Off,
	}

	public enum RPCMode
	{
		Server,
		Others,
	}
}
