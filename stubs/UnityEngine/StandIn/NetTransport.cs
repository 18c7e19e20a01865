// The TCP transport behind the engine stand-in's legacy networking (Network, NetworkView,
// NetworkPlayer): a server listens on a port of this machine, clients connect to it, RPCs and their
// arguments travel between the Player processes. Sockets are read on background threads into a
// queue that the frame loop drains at the start of each frame, on the main thread, where the RPCs
// and the connection messages reach the game's behaviours. Not part of the engine's API.
//
// Wire: each message is a frame, an Int32 length (little-endian) and that many bytes: a kind byte
// and its fields as BinaryWriter writes them (Int32 little-endian, strings as a 7-bit length and
// UTF-8). A player is Int32 index, string ip, Int32 port, string guid.
//   HELLO   client to server   string guid
//   WELCOME server to client   player (the client, as the server numbered it), player (the server)
//   REFUSE  server to client   Int32 NetworkConnectionError
//   RPC     either way         Int32 view id, string method, byte target (0 server, 1 others,
//                              2 one player), Int32 target player index, Int32 count, arguments:
//                              each a tag byte (0 null, 1 int, 2 float, 3 string, 4 bool,
//                              5 byte[] as Int32 length and bytes, 6 player) and its value
//   BYE     either way         nothing: the sender is leaving; its socket closes next
// A client's RPC goes to the server, which runs it, passes it on to the other clients or both.
// View ids: a NetworkView's id is a hash of its GameObject's path (as `screen` prints it) and its
// place among that object's NetworkViews, so views made the same way on both sides share an id.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using UnityEngine;

namespace StandIn
{
	internal static class NetTransport
	{
		private const byte Hello = 1, Welcome = 2, Refuse = 3, Rpc = 4, Bye = 5;
		private const byte ToServer = 0, ToOthers = 1, ToPlayer = 2;
		private const long FrameMilliseconds = 1000 / 30;

		private enum Kind { ServerInitialized, Joined, Welcomed, Failed, Frame, Closed }

		private sealed class Event
		{
			internal Kind m_kind;
			internal Connection m_connection;
			internal byte[] m_data;
			internal NetworkConnectionError m_error;
		}

		private sealed class Connection
		{
			private readonly TcpClient m_client;
			private readonly NetworkStream m_stream;
			private readonly object m_writeLock = new object();
			internal NetworkPlayer m_player;
			internal bool m_joined;
			internal bool m_gone;
			internal bool m_bye;

			internal Connection(TcpClient client)
			{
				m_client = client;
				m_client.NoDelay = true;
				m_stream = client.GetStream();
			}

			internal IPEndPoint Remote
			{
				get { return (IPEndPoint)m_client.Client.RemoteEndPoint; }
			}

			internal void Send(byte[] frame)
			{
				lock (m_writeLock)
				{
					try
					{
						m_stream.Write(frame, 0, frame.Length);
					}
					catch (Exception)
					{
						Close();
					}
				}
			}

			/// <summary>The next frame's body, or null once the connection has ended.</summary>
			internal byte[] Receive()
			{
				byte[] head = ReadExactly(4);
				if (head == null)
					return null;
				int length = head[0] | head[1] << 8 | head[2] << 16 | head[3] << 24;
				return length <= 0 ? null : ReadExactly(length);
			}

			private byte[] ReadExactly(int count)
			{
				byte[] buffer = new byte[count];
				int done = 0;
				try
				{
					while (done < count)
					{
						int n = m_stream.Read(buffer, done, count - done);
						if (n <= 0)
							return null;
						done += n;
					}
				}
				catch (Exception)
				{
					return null;
				}
				return buffer;
			}

			/// <summary>Ends sending; the socket closes once the peer has closed its side.</summary>
			internal void Finish()
			{
				try
				{
					m_client.Client.Shutdown(SocketShutdown.Send);
				}
				catch (Exception)
				{
					Close();
				}
			}

			internal void Close()
			{
				try
				{
					m_client.Close();
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>One InitializeServer or Connect, until it ends.</summary>
		private sealed class Session
		{
			internal bool m_server;
			internal bool m_connected;
			internal bool m_ending;
			internal int m_maxConnections;
			internal TcpListener m_listener;
			internal Connection m_serverConnection;
			internal NetworkPlayer m_self;
			/// <summary>The joined clients (main thread).</summary>
			internal readonly List<Connection> m_clients = new List<Connection>();
			private readonly List<Connection> m_all = new List<Connection>();
			private readonly Queue<Event> m_events = new Queue<Event>();
			private bool m_closed;
			internal int m_nextIndex = 1;
			internal int m_count;

			internal void Post(Kind kind, Connection connection, byte[] data, NetworkConnectionError error)
			{
				Event e = new Event();
				e.m_kind = kind;
				e.m_connection = connection;
				e.m_data = data;
				e.m_error = error;
				lock (this)
				{
					if (!m_closed)
						m_events.Enqueue(e);
				}
			}

			internal Event[] Take()
			{
				lock (this)
				{
					Event[] events = m_events.ToArray();
					m_events.Clear();
					return events;
				}
			}

			/// <summary>Keeps a connection so that closing the session closes it; false when the
			/// session has already closed.</summary>
			internal bool Track(Connection connection)
			{
				lock (this)
				{
					if (m_closed)
						return false;
					m_all.Add(connection);
					return true;
				}
			}

			internal void Close(bool graceful)
			{
				Connection[] all;
				lock (this)
				{
					m_closed = true;
					m_events.Clear();
					all = m_all.ToArray();
				}
				if (m_listener != null)
					m_listener.Stop();
				foreach (Connection c in all)
				{
					if (graceful)
						c.Finish();
					else
						c.Close();
				}
			}
		}

		private static readonly string s_guid = BitConverter.ToUInt64(Guid.NewGuid().ToByteArray(), 0).ToString();
		private static Session s_session;
		private static long s_lastFrame;

		/// <summary>A new boot: whatever the last one left open is closed.</summary>
		[Boot]
		internal static void Boot()
		{
			if (s_session != null)
				s_session.Close(false);
			s_session = null;
			Engine.BeforeFrame += Drain;
		}

		internal static NetworkPlayer Self
		{
			get
			{
				Session s = s_session;
				if (s != null && s.m_connected)
					return s.m_self;
				return new NetworkPlayer(-1, LocalAddress(), 0, s_guid);
			}
		}

		internal static bool IsServer
		{
			get { return s_session != null && s_session.m_server; }
		}

		internal static NetworkConnectionError Listen(int connections, int port)
		{
			if (s_session != null && s_session.m_server)
			{
				// A server that initializes again starts anew: its clients are let go, and they
				// connect again (the game's next lobby after a match does so).
				foreach (Connection c in s_session.m_clients.ToArray())
					c.Send(new byte[] { 1, 0, 0, 0, Bye });
				End(s_session, true);
			}
			if (s_session != null)
			{
				Debug.LogError("Failed to initialize the server: a network session is already running");
				return NetworkConnectionError.CreateSocketOrThreadFailure;
			}
			TcpListener listener;
			try
			{
				listener = new TcpListener(IPAddress.Any, port);
				listener.Start();
			}
			catch (Exception e) when (e is SocketException || e is ArgumentOutOfRangeException)
			{
				Debug.LogError("Failed to initialize the server on port " + port + ": " + e.Message);
				return NetworkConnectionError.CreateSocketOrThreadFailure;
			}
			Session s = new Session();
			s.m_server = true;
			s.m_connected = true;
			s.m_maxConnections = connections;
			s.m_listener = listener;
			s.m_self = new NetworkPlayer(0, LocalAddress(), ((IPEndPoint)listener.LocalEndpoint).Port, s_guid);
			Begin(s);
			Background(delegate { AcceptLoop(s); });
			s.Post(Kind.ServerInitialized, null, null, NetworkConnectionError.NoError);
			return NetworkConnectionError.NoError;
		}

		internal static NetworkConnectionError Connect(string host, int port)
		{
			if (s_session != null)
			{
				Debug.LogError("Can't connect: a network session is already running");
				return NetworkConnectionError.AlreadyConnectedToAnotherServer;
			}
			if (string.IsNullOrEmpty(host))
				return NetworkConnectionError.EmptyConnectTarget;
			Session s = new Session();
			Begin(s);
			Background(delegate { ConnectLoop(s, host, port); });
			return NetworkConnectionError.NoError;
		}

		/// <summary>The facilitator that a connection by GUID needs cannot be reached: the attempt
		/// starts and then fails, and nothing is contacted.</summary>
		internal static NetworkConnectionError ConnectThroughFacilitator()
		{
			if (s_session != null)
			{
				Debug.LogError("Can't connect: a network session is already running");
				return NetworkConnectionError.AlreadyConnectedToAnotherServer;
			}
			Session s = new Session();
			Begin(s);
			s.Post(Kind.Failed, null, null, NetworkConnectionError.ConnectionFailed);
			return NetworkConnectionError.NoError;
		}

		/// <summary>Leaves the session: the peers are told, and OnDisconnectedFromServer comes
		/// while the session still stands, as the engine tells it.</summary>
		internal static void Disconnect()
		{
			Session s = s_session;
			if (s == null || s.m_ending)
				return;
			s.m_ending = true;
			byte[] bye = new byte[] { 1, 0, 0, 0, Bye };
			if (s.m_server)
			{
				foreach (Connection c in s.m_clients.ToArray())
					c.Send(bye);
			}
			else if (s.m_connected)
			{
				s.m_serverConnection.Send(bye);
			}
			if (s.m_connected)
				Broadcast("OnDisconnectedFromServer", NetworkDisconnection.DisconnectedOK);
			End(s, true);
		}

		internal static void CloseConnection(NetworkPlayer target, bool notify)
		{
			Session s = s_session;
			if (s == null || !s.m_server)
				return;
			foreach (Connection c in s.m_clients.ToArray())
			{
				if (c.m_player != target)
					continue;
				s.m_clients.Remove(c);
				if (notify)
				{
					c.Send(new byte[] { 1, 0, 0, 0, Bye });
					c.Finish();
				}
				else
				{
					c.Close();
				}
			}
		}

		internal static void SendRpc(NetworkView view, string name, RPCMode? mode, NetworkPlayer target, object[] args)
		{
			Session s = s_session;
			if (s == null || !s.m_connected)
			{
				Debug.LogError("Can't send RPC function '" + name + "' since no connection was started");
				return;
			}
			byte[] encoded = EncodeArgs(name, args);
			if (encoded == null)
				return;
			int viewId = ViewId(view);
			byte targetKind = !mode.HasValue ? ToPlayer : mode.Value == RPCMode.Server ? ToServer : ToOthers;
			int targetIndex = mode.HasValue ? 0 : target.m_index;
			bool toSelf = targetKind == ToPlayer ? targetIndex == s.m_self.m_index : targetKind == ToServer && s.m_server;
			if (toSelf)
			{
				Execute(viewId, name, encoded);
				return;
			}
			byte[] frame = RpcFrame(viewId, name, targetKind, targetIndex, encoded);
			if (!s.m_server)
			{
				s.m_serverConnection.Send(frame);
				return;
			}
			foreach (Connection c in s.m_clients.ToArray())
			{
				if (targetKind == ToOthers || c.m_player.m_index == targetIndex)
					c.Send(frame);
			}
		}

		private static void Begin(Session s)
		{
			s_session = s;
			s_lastFrame = Engine.RealTime.ElapsedMilliseconds;
		}

		private static void End(Session s, bool graceful)
		{
			s.Close(graceful);
			if (s_session == s)
				s_session = null;
		}

		private static void Background(ThreadStart work)
		{
			Thread t = new Thread(work);
			t.IsBackground = true;
			t.Name = "network";
			t.Start();
		}

		private static void AcceptLoop(Session s)
		{
			while (true)
			{
				TcpClient client;
				try
				{
					client = s.m_listener.AcceptTcpClient();
				}
				catch (Exception)
				{
					return;
				}
				Background(delegate { Serve(s, client); });
			}
		}

		/// <summary>The server's side of one client: the handshake (done here, whatever the frame
		/// loop is doing, as the engine's network thread does it), then its frames.</summary>
		private static void Serve(Session s, TcpClient client)
		{
			Connection c;
			try
			{
				c = new Connection(client);
			}
			catch (Exception)
			{
				client.Close();
				return;
			}
			if (!s.Track(c))
			{
				c.Close();
				return;
			}
			byte[] hello = c.Receive();
			if (hello == null || hello[0] != Hello)
			{
				c.Close();
				return;
			}
			string guid = new BinaryReader(new MemoryStream(hello, 1, hello.Length - 1)).ReadString();
			int index = -1;
			lock (s)
			{
				if (s.m_count < s.m_maxConnections)
				{
					index = s.m_nextIndex++;
					s.m_count++;
				}
			}
			if (index < 0)
			{
				MemoryStream ms = Start(Refuse);
				new BinaryWriter(ms).Write((int)NetworkConnectionError.TooManyConnectedPlayers);
				c.Send(Finish(ms));
				c.Finish();
				ReadLoop(null, c);
				return;
			}
			IPEndPoint remote;
			try
			{
				remote = c.Remote;
			}
			catch (Exception)
			{
				remote = new IPEndPoint(IPAddress.Loopback, 0);
			}
			c.m_player = new NetworkPlayer(index, remote.Address.ToString(), remote.Port, guid);
			MemoryStream welcome = Start(Welcome);
			BinaryWriter w = new BinaryWriter(welcome);
			WritePlayer(w, c.m_player);
			WritePlayer(w, s.m_self);
			c.Send(Finish(welcome));
			s.Post(Kind.Joined, c, null, NetworkConnectionError.NoError);
			ReadLoop(s, c);
		}

		private static void ConnectLoop(Session s, string host, int port)
		{
			TcpClient client = new TcpClient(AddressFamily.InterNetwork);
			Connection c;
			try
			{
				client.Connect(host, port);
				c = new Connection(client);
			}
			catch (Exception)
			{
				client.Close();
				s.Post(Kind.Failed, null, null, NetworkConnectionError.ConnectionFailed);
				return;
			}
			if (!s.Track(c))
			{
				c.Close();
				return;
			}
			s.m_serverConnection = c;
			MemoryStream hello = Start(Hello);
			new BinaryWriter(hello).Write(s_guid);
			c.Send(Finish(hello));
			byte[] reply = c.Receive();
			if (reply == null || reply[0] != Welcome)
			{
				NetworkConnectionError error = NetworkConnectionError.ConnectionFailed;
				if (reply != null && reply[0] == Refuse)
					error = (NetworkConnectionError)BitConverter.ToInt32(reply, 1);
				c.Close();
				s.Post(Kind.Failed, null, null, error);
				return;
			}
			s.Post(Kind.Welcomed, c, reply, NetworkConnectionError.NoError);
			ReadLoop(s, c);
		}

		private static void ReadLoop(Session s, Connection c)
		{
			byte[] frame;
			while ((frame = c.Receive()) != null)
			{
				if (s != null)
					s.Post(Kind.Frame, c, frame, NetworkConnectionError.NoError);
			}
			c.Close();
			if (s != null)
				s.Post(Kind.Closed, c, null, NetworkConnectionError.NoError);
		}

		/// <summary>Start of each frame: what arrived since the last one reaches the behaviours.
		/// While a session runs, frames keep the engine's real rate, so that two Players exchange
		/// messages frame by frame as they would.</summary>
		private static void Drain()
		{
			Session s = s_session;
			if (s == null)
				return;
			long wait = s_lastFrame + FrameMilliseconds - Engine.RealTime.ElapsedMilliseconds;
			if (wait > 0)
				Thread.Sleep((int)wait);
			s_lastFrame = Engine.RealTime.ElapsedMilliseconds;
			foreach (Event e in s.Take())
			{
				if (s_session != s)
					return;
				Handle(s, e);
			}
		}

		private static void Handle(Session s, Event e)
		{
			Connection c = e.m_connection;
			switch (e.m_kind)
			{
				case Kind.ServerInitialized:
					Broadcast("OnServerInitialized", null);
					break;
				case Kind.Joined:
					c.m_joined = true;
					s.m_clients.Add(c);
					Broadcast("OnPlayerConnected", c.m_player);
					break;
				case Kind.Welcomed:
				{
					BinaryReader r = new BinaryReader(new MemoryStream(e.m_data, 1, e.m_data.Length - 1));
					s.m_self = ReadPlayer(r);
					s.m_connected = true;
					Broadcast("OnConnectedToServer", null);
					break;
				}
				case Kind.Failed:
					End(s, false);
					Broadcast("OnFailedToConnect", e.m_error);
					break;
				case Kind.Frame:
					if (e.m_data[0] == Bye)
						c.m_bye = true;
					else if (e.m_data[0] == Rpc)
						Received(s, c, e.m_data);
					break;
				case Kind.Closed:
					if (!s.m_server)
					{
						End(s, false);
						Broadcast("OnDisconnectedFromServer", c.m_bye ? NetworkDisconnection.DisconnectedOK : NetworkDisconnection.LostConnection);
					}
					else if (c.m_joined && !c.m_gone)
					{
						c.m_gone = true;
						s.m_clients.Remove(c);
						lock (s)
							s.m_count--;
						Broadcast("OnPlayerDisconnected", c.m_player);
					}
					break;
			}
		}

		/// <summary>An RPC frame that arrived: the server runs it, passes it on, or both, as its
		/// target says; a client runs it.</summary>
		private static void Received(Session s, Connection from, byte[] frame)
		{
			BinaryReader r = new BinaryReader(new MemoryStream(frame, 1, frame.Length - 1));
			int viewId = r.ReadInt32();
			string name = r.ReadString();
			byte targetKind = r.ReadByte();
			int targetIndex = r.ReadInt32();
			int argsAt = 1 + (int)r.BaseStream.Position;
			byte[] encoded = new byte[frame.Length - argsAt];
			Array.Copy(frame, argsAt, encoded, 0, encoded.Length);
			if (s.m_server && targetKind != ToServer && !(targetKind == ToPlayer && targetIndex == s.m_self.m_index))
			{
				byte[] passed = RpcFrame(viewId, name, targetKind, targetIndex, encoded);
				foreach (Connection c in s.m_clients.ToArray())
				{
					if (c != from && (targetKind == ToOthers || c.m_player.m_index == targetIndex))
						c.Send(passed);
				}
				if (targetKind == ToPlayer)
					return;
			}
			Execute(viewId, name, encoded);
		}

		/// <summary>Calls the [RPC] method of that name on the view's GameObject.</summary>
		private static void Execute(int viewId, string name, byte[] encoded)
		{
			object[] args = DecodeArgs(encoded);
			NetworkView view = FindView(viewId);
			if (view == null)
			{
				Debug.LogWarning("RPC '" + name + "' arrived for view id " + viewId + ", which no NetworkView here has");
				return;
			}
			foreach (Component component in view.gameObject.m_components.ToArray())
			{
				MonoBehaviour mb = component as MonoBehaviour;
				if (mb == null || mb.m_destroyed)
					continue;
				MethodInfo m = FindRpc(mb.GetType(), name);
				if (m == null)
					continue;
				ParameterInfo[] ps = m.GetParameters();
				bool fits = ps.Length == args.Length;
				for (int i = 0; fits && i < ps.Length; i++)
				{
					Type t = ps[i].ParameterType;
					fits = args[i] == null ? !t.IsValueType : t.IsInstanceOfType(args[i]);
				}
				if (!fits)
				{
					Debug.LogError("RPC call failed because the arguments sent do not fit the parameters of '" + name + "' in " + mb.GetType().Name);
					return;
				}
				try
				{
					m.Invoke(mb, args);
				}
				catch (Exception e)
				{
					Engine.ReportException(e);
				}
				return;
			}
			Debug.LogError("RPC call failed because the function '" + name + "' does not exist in any script attached to '" + view.gameObject.name + "'");
		}

		private static MethodInfo FindRpc(Type type, string name)
		{
			for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
			{
				foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					if (m.Name == name && m.IsDefined(typeof(UnityEngine.RPC), false))
						return m;
				}
			}
			return null;
		}

		private static NetworkView FindView(int viewId)
		{
			foreach (GameObject go in Engine.SceneObjects())
			{
				foreach (Component c in go.m_components.ToArray())
				{
					NetworkView view = c as NetworkView;
					if (view != null && !view.m_destroyed && ViewId(view) == viewId)
						return view;
				}
			}
			return null;
		}

		/// <summary>The view's id: FNV-1a of its GameObject's path and its place among the
		/// object's NetworkViews.</summary>
		private static int ViewId(NetworkView view)
		{
			GameObject go = view.gameObject;
			int place = 0;
			foreach (Component c in go.m_components)
			{
				if (ReferenceEquals(c, view))
					break;
				if (c is NetworkView)
					place++;
			}
			uint hash = 2166136261;
			foreach (char ch in Engine.PathOf(go) + "#" + place)
			{
				hash ^= ch;
				hash *= 16777619;
			}
			return (int)hash;
		}

		/// <summary>Messages such as OnPlayerConnected go to every behaviour of every active object.</summary>
		private static void Broadcast(string message, object value)
		{
			foreach (GameObject go in Engine.SceneObjects())
			{
				if (go.activeInHierarchy)
					Messages.Send(go, message, value);
			}
		}

		private static MemoryStream Start(byte kind)
		{
			MemoryStream ms = new MemoryStream();
			ms.Write(new byte[] { 0, 0, 0, 0, kind }, 0, 5);
			return ms;
		}

		private static byte[] Finish(MemoryStream ms)
		{
			byte[] frame = ms.ToArray();
			int length = frame.Length - 4;
			frame[0] = (byte)length;
			frame[1] = (byte)(length >> 8);
			frame[2] = (byte)(length >> 16);
			frame[3] = (byte)(length >> 24);
			return frame;
		}

		private static byte[] RpcFrame(int viewId, string name, byte targetKind, int targetIndex, byte[] encoded)
		{
			MemoryStream ms = Start(Rpc);
			BinaryWriter w = new BinaryWriter(ms);
			w.Write(viewId);
			w.Write(name);
			w.Write(targetKind);
			w.Write(targetIndex);
			w.Write(encoded);
			return Finish(ms);
		}

		private static void WritePlayer(BinaryWriter w, NetworkPlayer p)
		{
			w.Write(p.m_index);
			w.Write(p.ipAddress);
			w.Write(p.m_port);
			w.Write(p.guid);
		}

		private static NetworkPlayer ReadPlayer(BinaryReader r)
		{
			int index = r.ReadInt32();
			string ip = r.ReadString();
			int port = r.ReadInt32();
			return new NetworkPlayer(index, ip, port, r.ReadString());
		}

		/// <summary>The arguments as the wire carries them, or null (and an error) when one has a
		/// type that an RPC cannot carry.</summary>
		private static byte[] EncodeArgs(string name, object[] args)
		{
			if (args == null)
				args = new object[0];
			MemoryStream ms = new MemoryStream();
			BinaryWriter w = new BinaryWriter(ms);
			w.Write(args.Length);
			foreach (object arg in args)
			{
				if (arg == null)
				{
					w.Write((byte)0);
				}
				else if (arg is int)
				{
					w.Write((byte)1);
					w.Write((int)arg);
				}
				else if (arg is float)
				{
					w.Write((byte)2);
					w.Write((float)arg);
				}
				else if (arg is string)
				{
					w.Write((byte)3);
					w.Write((string)arg);
				}
				else if (arg is bool)
				{
					w.Write((byte)4);
					w.Write((bool)arg);
				}
				else if (arg is byte[])
				{
					byte[] bytes = (byte[])arg;
					w.Write((byte)5);
					w.Write(bytes.Length);
					w.Write(bytes);
				}
				else if (arg is NetworkPlayer)
				{
					w.Write((byte)6);
					WritePlayer(w, (NetworkPlayer)arg);
				}
				else
				{
					Debug.LogError("Can't send RPC function '" + name + "': an argument of type " + arg.GetType().Name + " can't be sent");
					return null;
				}
			}
			return ms.ToArray();
		}

		private static object[] DecodeArgs(byte[] encoded)
		{
			BinaryReader r = new BinaryReader(new MemoryStream(encoded), Encoding.UTF8);
			object[] args = new object[r.ReadInt32()];
			for (int i = 0; i < args.Length; i++)
			{
				switch (r.ReadByte())
				{
					case 1:
						args[i] = r.ReadInt32();
						break;
					case 2:
						args[i] = r.ReadSingle();
						break;
					case 3:
						args[i] = r.ReadString();
						break;
					case 4:
						args[i] = r.ReadBoolean();
						break;
					case 5:
						args[i] = r.ReadBytes(r.ReadInt32());
						break;
					case 6:
						args[i] = ReadPlayer(r);
						break;
				}
			}
			return args;
		}

		/// <summary>This machine's address as other machines would reach it: its first IPv4
		/// address that is not the loopback, else the loopback.</summary>
		private static string LocalAddress()
		{
			try
			{
				foreach (System.Net.NetworkInformation.NetworkInterface ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
				{
					if (ni.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up)
						continue;
					foreach (System.Net.NetworkInformation.UnicastIPAddressInformation info in ni.GetIPProperties().UnicastAddresses)
					{
						if (info.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(info.Address))
							return info.Address.ToString();
					}
				}
			}
			catch (System.Net.NetworkInformation.NetworkInformationException)
			{
			}
			return IPAddress.Loopback.ToString();
		}
	}
}
