// Stand-in for the game engine's legacy networking (UnityEngine: Network, NetworkView, RPC,
// BitStream, MasterServer) between game processes on this machine: a server listens on
// 127.0.0.1:port, clients connect over TCP (NetworkTransport.cs), and every message is handled
// on the main thread at the start of each frame while Network.isMessageQueueRunning. The server
// relays RPCs, instantiations, state and destroys between clients and keeps the buffered ones
// for clients that join later. MasterServer keeps its host list as files in a folder.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
	[AttributeUsage(AttributeTargets.Method)] public class RPC : Attribute { }

	public enum RPCMode { Server, Others, OthersBuffered, All, AllBuffered }
	public enum NetworkConnectionError { NoError = 0, RSAPublicKeyMismatch = 21, InvalidPassword = 23, ConnectionFailed = 15, TooManyConnectedPlayers = 18, ConnectionBanned = 22, AlreadyConnectedToServer = 16, AlreadyConnectedToAnotherServer = -1, CreateSocketOrThreadFailure = -2, IncorrectParameters = -3, EmptyConnectTarget = -4, InternalDirectConnectFailed = -5, NATTargetNotConnected = 69, NATTargetConnectionLost = 71, NATPunchthroughFailed = 73 }
	public enum NetworkDisconnection { LostConnection = 20, Disconnected = 19 }
	public enum MasterServerEvent { RegistrationFailedGameName, RegistrationFailedGameType, RegistrationFailedNoServer, RegistrationSucceeded, HostListReceived }
	public enum ConnectionTesterStatus { Error = -2, Undetermined = -1, PrivateIPNoNATPunchthrough = 0, PrivateIPHasNATPunchthrough = 1, PublicIPIsConnectable = 2, PublicIPPortBlocked = 3, PublicIPNoServerStarted = 4, LimitedNATPunchthroughPortRestricted = 5, LimitedNATPunchthroughSymmetric = 6, NATpunchthroughFullCone = 7, NATpunchthroughAddressRestrictedCone = 8 }
	public enum NetworkStateSynchronization { Off, ReliableDeltaCompressed, Unreliable }
	public enum NetworkPeerType { Disconnected, Server, Client, Connecting }

	/// <summary>A peer: the server is 0, clients get 1, 2, ... from the server.</summary>
	public struct NetworkPlayer
	{
		internal int id;
		internal NetworkPlayer(int id) { this.id = id; }
		public string ipAddress { get { return "127.0.0.1"; } }
		/// <summary>
		/// Only the server (id 0) has a port here, and it is the listen port. Every client gives 0,
		/// unlike Unity, which reports the peer's actual port.
		/// </summary>
		public int port { get { return id == 0 ? Network.listenPort : 0; } }
		/// <summary>
		/// The guid is the player id written as a decimal string ("0" for the server, "1", "2", ...
		/// for clients), not a globally unique identifier as in Unity.
		/// </summary>
		public string guid { get { return id.ToString(); } }
		public static bool operator ==(NetworkPlayer a, NetworkPlayer b) { return a.id == b.id; }
		public static bool operator !=(NetworkPlayer a, NetworkPlayer b) { return a.id != b.id; }
		public override bool Equals(object o) { return o is NetworkPlayer && ((NetworkPlayer)o).id == id; }
		public override int GetHashCode() { return id; }
		public override string ToString() { return id.ToString(); }
	}

	/// <summary>Allocated ids are owner * 100000 + a per-process count, so they never clash; 0 is unassigned.</summary>
	public struct NetworkViewID
	{
		internal int id;
		internal NetworkPlayer ownerP;
		public static NetworkViewID unassigned { get { return new NetworkViewID(); } }
		public bool isMine { get { return ownerP == Network.player; } }
		public NetworkPlayer owner { get { return ownerP; } }
		public static bool operator ==(NetworkViewID a, NetworkViewID b) { return a.id == b.id; }
		public static bool operator !=(NetworkViewID a, NetworkViewID b) { return a.id != b.id; }
		public override bool Equals(object o) { return o is NetworkViewID && ((NetworkViewID)o).id == id; }
		public override int GetHashCode() { return id; }
		public override string ToString() { return id == 0 ? "Unassigned" : "AllocatedID: " + id; }
	}

	public struct NetworkMessageInfo
	{
		public double timestamp;
		public NetworkPlayer sender;
		public NetworkView networkView;
	}

	public class HostData
	{
		public bool useNat;
		public string gameType = "", gameName = "", comment = "", guid = "";
		public int connectedPlayers, playerLimit, port;
		public string[] ip = new string[0];
		public bool passwordProtected;
	}

	/// <summary>The values OnSerializeNetworkView writes, read back in the same order on the other peers.</summary>
	public class BitStream
	{
		public bool isWriting, isReading;
		internal readonly List<object> values = new List<object>();
		int read;
		void Do<T>(ref T v) { if (isWriting) values.Add(v); else if (read < values.Count) v = (T)values[read++]; }
		public void Serialize(ref bool v) { Do(ref v); }
		public void Serialize(ref char v) { Do(ref v); }
		public void Serialize(ref short v) { Do(ref v); }
		public void Serialize(ref int v) { Do(ref v); }
		public void Serialize(ref float v) { Do(ref v); }
		public void Serialize(ref Vector3 v) { Do(ref v); }
		public void Serialize(ref Quaternion v) { Do(ref v); }
		public void Serialize(ref NetworkPlayer v) { Do(ref v); }
		public void Serialize(ref NetworkViewID v) { Do(ref v); }
	}

	public class NetworkView : Behaviour
	{
		public Component observed;
		public NetworkStateSynchronization stateSynchronization = NetworkStateSynchronization.ReliableDeltaCompressed;
		public NetworkViewID viewID;
		public int group;
		public bool isMine { get { return viewID.isMine; } }
		public NetworkPlayer owner { get { return viewID.owner; } }
		public void RPC(string name, RPCMode mode, params object[] args) { Network.SendRpc(this, name, (int)mode, -1, args); }
		public void RPC(string name, NetworkPlayer target, params object[] args) { Network.SendRpc(this, name, Network.Targeted, target.id, args); }
	}

	public static class Network
	{
		public static int maxConnections;
		public static string incomingPassword = "";
		public static float sendRate = 15;
		public static bool isMessageQueueRunning = true;
		public static NetworkPeerType peerType { get; private set; }
		public static bool isServer { get { return peerType == NetworkPeerType.Server; } }
		public static bool isClient { get { return peerType == NetworkPeerType.Client; } }
		public static NetworkPlayer player { get { return new NetworkPlayer(me); } }
		/// <summary>On the server its connected clients; on a client the server.</summary>
		public static NetworkPlayer[] connections
		{
			get
			{
				if (isClient) return new[] { new NetworkPlayer(0) };
				return peers.Where(p => p.ready).Select(p => new NetworkPlayer(p.player)).ToArray();
			}
		}
		/// <summary>Seconds on the server's clock: clients add the offset measured at connection and by each ping.</summary>
		public static double time { get { return LocalTime + offset; } }

		internal const int Targeted = 255;
		internal static double LocalTime { get { return Engine.RealTime; } }
		internal static double offset;
		internal static int listenPort;
		internal static bool useNat;
		static int me, nextPlayer = 1, nextView;
		static double lastPing, lastSync;
		static TcpListener listener;
		static Peer server;                                       // a client's connection
		static readonly List<Peer> peers = new List<Peer>();      // the server's connections
		static ConcurrentQueue<Incoming> inbox = new ConcurrentQueue<Incoming>();
		static readonly Queue<Action> later = new Queue<Action>(); // main-thread events for the next pump
		static readonly Dictionary<int, NetworkView> views = new Dictionary<int, NetworkView>();
		class Buffered { internal byte[] frame; internal int sender; internal int[] viewIds; internal bool rpc; }
		static readonly List<Buffered> buffer = new List<Buffered>();

		/// <summary>Closes every connection without callbacks and forgets all network state (tests).</summary>
		public static void Reset()
		{
			foreach (Peer p in peers) p.Close(false);
			if (server != null) server.Close(false);
			if (listener != null) listener.Stop();
			MasterServer.Reset();
			peers.Clear(); views.Clear(); buffer.Clear(); later.Clear();
			server = null; listener = null; inbox = new ConcurrentQueue<Incoming>();
			peerType = NetworkPeerType.Disconnected;
			me = 0; nextPlayer = 1; nextView = 0; offset = 0; lastPing = lastSync = 0;
			maxConnections = 0; incomingPassword = ""; sendRate = 15; isMessageQueueRunning = true;
		}
		internal static void Hook() { Engine.FrameStarted -= Pump; Engine.FrameStarted += Pump; }
		internal static void Later(Action a) { later.Enqueue(a); }

		/// <summary>Sends a network message to every live behaviour, as the engine does.</summary>
		internal static void Broadcast(string method, object arg = null)
		{
			foreach (GameObject g in Engine.LiveObjects().ToList())
				foreach (MonoBehaviour b in g.Behaviours(false))
					if (!b.destroyed && b.awoken && g.activeInHierarchy) b.Message(method, arg);
		}

		// ---- connections ----
		public static NetworkConnectionError InitializeServer(int connections, int port, bool useNat)
		{
			if (peerType != NetworkPeerType.Disconnected) { Debug.LogError("Failed to initialize server: already connected or running."); return NetworkConnectionError.AlreadyConnectedToServer; }
			Hook();
			TcpListener l = new TcpListener(IPAddress.Loopback, port);
			try { l.Start(); }
			catch (SocketException e) { Debug.LogError("Failed to initialize network interface. Is the listen port already in use? (" + e.Message + ")"); return NetworkConnectionError.CreateSocketOrThreadFailure; }
			// useNat is only stored so the master server folder entry can report it; no NAT
			// punchthrough or facilitator is used in this stub, unlike Unity.
			listener = l; listenPort = port; maxConnections = connections; Network.useNat = useNat;
			me = 0; nextPlayer = 1; offset = 0;
			peerType = NetworkPeerType.Server;
			ConcurrentQueue<Incoming> q = inbox;
			new Thread(() =>
			{
				try
				{
					while (true)
					{
						Peer p = new Peer(l.AcceptTcpClient(), q, false);
						q.Enqueue(new Incoming(p, new byte[0]));
						p.Start();
					}
				}
				catch (Exception) { }
			}) { IsBackground = true, Name = "network listener" }.Start();
			Broadcast("OnServerInitialized");
			return NetworkConnectionError.NoError;
		}
		/// <summary>
		/// An empty body: no RSA security is set up here, unlike Unity, where this turns on
		/// encryption of the connection.
		/// </summary>
		public static void InitializeSecurity() { }

		public static NetworkConnectionError Connect(HostData host, string password)
		{
			if (host == null || host.ip == null || host.ip.Length == 0) return NetworkConnectionError.EmptyConnectTarget;
			return Connect(host.ip[0], host.port, password);
		}
		/// <summary>Answers later with OnConnectedToServer or OnFailedToConnect; only 127.0.0.1 is reachable.</summary>
		public static NetworkConnectionError Connect(string ip, int port, string password)
		{
			if (peerType != NetworkPeerType.Disconnected) { Debug.LogError("Failed to connect: already connected."); return NetworkConnectionError.AlreadyConnectedToAnotherServer; }
			Hook();
			peerType = NetworkPeerType.Connecting;
			TcpClient tcp = new TcpClient(AddressFamily.InterNetwork);
			try
			{
				if (ip != "127.0.0.1" && ip != "localhost") throw new SocketException((int)SocketError.HostUnreachable);
				tcp.Connect(IPAddress.Loopback, port);
			}
			catch (SocketException e)
			{
				tcp.Close();
				Debug.LogWarning("Failed to connect to " + ip + ":" + port + " (" + e.Message + ")");
				Later(() => { if (peerType == NetworkPeerType.Connecting && server == null) Failed(NetworkConnectionError.ConnectionFailed); });
				return NetworkConnectionError.NoError;
			}
			server = new Peer(tcp, inbox, true);
			server.Start();
			server.Send(Wire.Frame(Msg.Hello, w => w.Write(password ?? "")));
			return NetworkConnectionError.NoError;
		}
		static void Failed(NetworkConnectionError e)
		{
			if (server != null) server.Close(false);
			server = null;
			peerType = NetworkPeerType.Disconnected;
			Broadcast("OnFailedToConnect", e);
		}

		public static void Disconnect() { Shutdown(NetworkDisconnection.Disconnected); }
		/// <summary>
		/// The timeout is ignored and the shutdown is immediate, unlike Unity, which waits up to
		/// that many milliseconds for the disconnect notification to go out.
		/// </summary>
		public static void Disconnect(int timeout) { Shutdown(NetworkDisconnection.Disconnected); }
		/// <summary>Closes, then tells every script (OnDisconnectedFromServer) at the next pump: the
		/// game changes its state right after its own Disconnect and takes a disconnect seen in the
		/// lobby or match as a lost server.</summary>
		static void Shutdown(NetworkDisconnection reason)
		{
			if (peerType == NetworkPeerType.Disconnected) return;
			if (peerType != NetworkPeerType.Connecting) Later(() => Broadcast("OnDisconnectedFromServer", reason));
			byte[] bye = Wire.Frame(Msg.Bye, null);
			foreach (Peer p in peers.Concat(server == null ? new Peer[0] : new[] { server })) { p.Send(bye); p.Close(true); }
			if (listener != null) { listener.Stop(); MasterServer.UnregisterHost(); }
			peers.Clear(); views.Clear(); buffer.Clear();
			server = null; listener = null;
			peerType = NetworkPeerType.Disconnected;
			me = 0; offset = 0;
		}
		/// <summary>The server drops a client (a Bye first when notified; else the client sees a lost connection).</summary>
		public static void CloseConnection(NetworkPlayer target, bool sendDisconnectionNotification)
		{
			if (isClient && target.id == 0) { Disconnect(); return; }
			Peer p = peers.FirstOrDefault(x => x.ready && x.player == target.id);
			if (!isServer || p == null) return;
			if (sendDisconnectionNotification) p.Send(Wire.Frame(Msg.Bye, null));
			Drop(p, sendDisconnectionNotification);
		}
		static void Drop(Peer p, bool graceful)
		{
			peers.Remove(p);
			p.Close(graceful);
			if (p.ready) Broadcast("OnPlayerDisconnected", new NetworkPlayer(p.player));
		}

		public static int GetAveragePing(NetworkPlayer p)
		{
			if (p.id == me && peerType != NetworkPeerType.Disconnected) return 0;
			Peer q = isClient ? (p.id == 0 ? server : null) : peers.FirstOrDefault(x => x.ready && x.player == p.id);
			return q == null ? -1 : q.AveragePing;
		}
		public static ConnectionTesterStatus TestConnectionNAT() { return TestConnectionNAT(false); }
		/// <summary>
		/// No test runs in this stub and the answer is fixed at PublicIPIsConnectable, whatever
		/// forceTest is. Unity instead probes the connection and answers Undetermined until the
		/// test completes.
		/// </summary>
		public static ConnectionTesterStatus TestConnectionNAT(bool forceTest) { return ConnectionTesterStatus.PublicIPIsConnectable; }

		// ---- the pump ----
		static void Pump()
		{
			while (later.Count > 0) later.Dequeue()();
			bool on = isServer || isClient;
			if (on && LocalTime - lastPing >= 1)
			{
				lastPing = LocalTime;
				byte[] ping = Wire.Frame(Msg.Ping, w => w.Write(LocalTime));
				foreach (Peer p in Linked()) p.Send(ping);
			}
			Incoming m;
			while (isMessageQueueRunning && inbox.TryDequeue(out m))
			{
				try { Handle(m); }
				catch (Exception e) { Debug.LogError("Network message dropped: " + e.Message); }
			}
			if ((isServer || isClient) && sendRate > 0 && LocalTime - lastSync >= 1 / sendRate) { lastSync = LocalTime; SyncState(); }
			MasterServer.Tick();
		}
		static IEnumerable<Peer> Linked() { return isClient ? new[] { server } : peers.Where(p => p.ready).ToList(); }
		static void Forward(byte[] frame, int except) { foreach (Peer p in peers.Where(p => p.ready && p.player != except).ToList()) p.Send(frame); }

		static void Handle(Incoming m)
		{
			Peer p = m.from;
			if (m.data == null) { Lost(p); return; }
			if (m.data.Length == 0) { if (isServer) peers.Add(p); else p.Close(false); return; }
			if (isServer ? !peers.Contains(p) : p != server) return;
			BinaryReader r = Wire.Reader(m.data);
			Msg kind = (Msg)m.data[4];
			if (kind == Msg.Hello && isServer && !p.ready) Admit(p, r.ReadString());
			else if (kind == Msg.Welcome && peerType == NetworkPeerType.Connecting)
			{
				me = r.ReadInt32();
				offset = r.ReadDouble() - LocalTime;
				peerType = NetworkPeerType.Client;
				Broadcast("OnConnectedToServer");
			}
			else if (kind == Msg.Refuse && peerType == NetworkPeerType.Connecting) Failed((NetworkConnectionError)r.ReadInt32());
			else if (kind == Msg.Bye)
			{
				if (isServer) Drop(p, true);
				else if (peerType == NetworkPeerType.Connecting) Failed(NetworkConnectionError.ConnectionFailed);
				else Shutdown(NetworkDisconnection.Disconnected);
			}
			else if (isClient || (isServer && p.ready)) Data(p, kind, m.data, r);
		}
		static void Admit(Peer p, string password)
		{
			NetworkConnectionError err = NetworkConnectionError.NoError;
			if (!string.IsNullOrEmpty(incomingPassword) && password != incomingPassword) err = NetworkConnectionError.InvalidPassword;
			else if (peers.Count(x => x.ready) >= maxConnections) err = NetworkConnectionError.TooManyConnectedPlayers;
			if (err != NetworkConnectionError.NoError)
			{
				p.Send(Wire.Frame(Msg.Refuse, w => w.Write((int)err)));
				peers.Remove(p);
				p.Close(true);
				return;
			}
			p.player = nextPlayer++;
			p.ready = true;
			p.Send(Wire.Frame(Msg.Welcome, w => { w.Write(p.player); w.Write(time); }));
			foreach (Buffered b in buffer) p.Send(b.frame);
			Broadcast("OnPlayerConnected", new NetworkPlayer(p.player));
		}
		static void Lost(Peer p)
		{
			if (isServer && peers.Contains(p)) Drop(p, false);
			else if (p == server && peerType == NetworkPeerType.Connecting) Failed(NetworkConnectionError.ConnectionFailed);
			else if (p == server) Shutdown(NetworkDisconnection.LostConnection);
		}

		/// <summary>Instantiate, RPC, state and destroy: the server passes each on, then this peer runs it.</summary>
		static void Data(Peer p, Msg kind, byte[] frame, BinaryReader r)
		{
			if (kind == Msg.Instantiate)
			{
				int owner = r.ReadInt32();
				string name = r.ReadString();
				Vector3 pos = Wire.ReadVector3(r);
				Quaternion rot = Wire.ReadQuaternion(r);
				int group = r.ReadInt32();
				int[] ids = new int[r.ReadInt32()];
				for (int i = 0; i < ids.Length; i++) ids[i] = r.ReadInt32();
				if (isServer) { Forward(frame, p.player); buffer.Add(new Buffered { frame = frame, sender = owner, viewIds = ids }); }
				GameObject prefab = Engine.FindPrefab(name);
				if (prefab == null) Debug.LogError("Network.Instantiate: no prefab named '" + name + "' is registered.");
				else Spawn(prefab, owner, pos, rot, group, ids);
			}
			else if (kind == Msg.Rpc)
			{
				int viewId = r.ReadInt32();
				string name = r.ReadString();
				int sender = r.ReadInt32();
				double timestamp = r.ReadDouble();
				int mode = r.ReadByte(), target = r.ReadInt32();
				object[] args = Wire.ReadValues(r);
				if (!isServer || Route(frame, sender, mode, target, viewId)) Invoke(viewId, name, args, sender, timestamp);
			}
			else if (kind == Msg.State)
			{
				int viewId = r.ReadInt32(), sender = r.ReadInt32();
				double timestamp = r.ReadDouble();
				object[] values = Wire.ReadValues(r);
				NetworkView v = Find(viewId);
				if (v == null || v.viewID.owner.id != sender) return;
				if (isServer) Forward(frame, sender);
				MonoBehaviour observed = v.observed as MonoBehaviour;
				if (observed == null || v.stateSynchronization == NetworkStateSynchronization.Off) return;
				BitStream s = new BitStream { isReading = true };
				s.values.AddRange(values);
				Serialize(observed, s, new NetworkMessageInfo { sender = new NetworkPlayer(sender), timestamp = timestamp, networkView = v });
			}
			else if (kind == Msg.Destroy)
			{
				int viewId = r.ReadInt32();
				if (isServer) { Forward(frame, p.player); buffer.RemoveAll(b => b.viewIds.Contains(viewId)); }
				DestroyLocal(viewId);
			}
		}

		// ---- views, instantiation, RPC ----
		static NetworkView Find(int id)
		{
			NetworkView v;
			if (views.TryGetValue(id, out v) && v != null) return v;
			views.Remove(id);
			Debug.LogWarning("View ID AllocatedID: " + id + " not found during lookup. Strange behaviour may occur");
			return null;
		}
		static Object Spawn(Object original, int owner, Vector3 pos, Quaternion rot, int group, int[] ids)
		{
			return Cloner.Clone(original, pos, rot, copy =>
			{
				NetworkView[] vs = copy.GetComponentsInChildren<NetworkView>(true);
				for (int i = 0; i < vs.Length && i < ids.Length; i++)
				{
					vs[i].viewID = new NetworkViewID { id = ids[i], ownerP = new NetworkPlayer(owner) };
					vs[i].group = group;
					views[ids[i]] = vs[i];
				}
			});
		}
		/// <summary>Gives every NetworkView of the copy an id owned by this peer before it wakes, here and on every peer (buffered).</summary>
		public static Object Instantiate(Object prefab, Vector3 position, Quaternion rotation, int group)
		{
			if (!isServer && !isClient) { Debug.LogError("Failed Network.Instantiate because we are not connected."); return null; }
			GameObject src = prefab as GameObject ?? ((Component)prefab).gameObject;
			int[] ids = src.GetComponentsInChildren<NetworkView>(true).Select(v => me * 100000 + ++nextView).ToArray();
			byte[] frame = Wire.Frame(Msg.Instantiate, w =>
			{
				w.Write(me); w.Write(src.name); Wire.Write(w, position); Wire.Write(w, rotation); w.Write(group);
				w.Write(ids.Length);
				foreach (int id in ids) w.Write(id);
			});
			if (isServer) { Forward(frame, me); buffer.Add(new Buffered { frame = frame, sender = me, viewIds = ids }); }
			else server.Send(frame);
			return Spawn(prefab, me, position, rotation, group, ids);
		}

		internal static void SendRpc(NetworkView view, string name, int mode, int target, object[] args)
		{
			if (!isServer && !isClient) { Debug.LogError("Can't send RPC function since no connection was started."); return; }
			if (view.viewID.id == 0) { Debug.LogError("Can't send RPC '" + name + "': the NetworkView has no view ID."); return; }
			args = args ?? new object[0];
			byte[] frame;
			try
			{
				frame = Wire.Frame(Msg.Rpc, w =>
				{
					w.Write(view.viewID.id); w.Write(name); w.Write(me); w.Write(time); w.Write((byte)mode); w.Write(target);
					Wire.WriteValues(w, args);
				});
			}
			catch (ArgumentException e) { Debug.LogError("RPC '" + name + "' not sent: " + e.Message); return; }
			bool local;
			if (isServer) local = Route(frame, me, mode, target, view.viewID.id);
			else
			{
				local = mode == Targeted ? target == me : mode == (int)RPCMode.All || mode == (int)RPCMode.AllBuffered;
				if (!(mode == Targeted && target == me)) server.Send(frame);
			}
			if (local) Call(view, name, args, new NetworkMessageInfo { sender = player, timestamp = time, networkView = view });
		}
		/// <summary>On the server: sends an RPC on to the clients it is for, buffers it when asked, says whether the server runs it.</summary>
		static bool Route(byte[] frame, int sender, int mode, int target, int viewId)
		{
			Forward(frame, -1, p => p.player != sender && (mode == Targeted ? p.player == target : mode != (int)RPCMode.Server));
			if (mode == (int)RPCMode.OthersBuffered || mode == (int)RPCMode.AllBuffered)
				buffer.Add(new Buffered { frame = frame, sender = sender, viewIds = new[] { viewId }, rpc = true });
			if (mode == Targeted) return target == 0;
			return sender != me || mode == (int)RPCMode.All || mode == (int)RPCMode.AllBuffered || mode == (int)RPCMode.Server;
		}
		static void Forward(byte[] frame, int except, Func<Peer, bool> to)
		{
			foreach (Peer p in peers.Where(p => p.ready && p.player != except && to(p)).ToList()) p.Send(frame);
		}
		static void Invoke(int viewId, string name, object[] args, int sender, double timestamp)
		{
			NetworkView v = Find(viewId);
			if (v != null) Call(v, name, args, new NetworkMessageInfo { sender = new NetworkPlayer(sender), timestamp = timestamp, networkView = v });
		}
		/// <summary>Calls every [RPC] method of that name on the view's object, adding the info when the method takes it.</summary>
		static void Call(NetworkView view, string name, object[] args, NetworkMessageInfo info)
		{
			bool found = false;
			foreach (MonoBehaviour b in view.gameObject.Behaviours(false))
			{
				MethodInfo m = RpcMethod(b.GetType(), name);
				if (m == null) continue;
				found = true;
				ParameterInfo[] ps = m.GetParameters();
				object[] a = ps.Length == args.Length + 1 && ps[ps.Length - 1].ParameterType == typeof(NetworkMessageInfo)
					? args.Concat(new object[] { info }).ToArray() : args;
				Engine.Guard(b, name, () =>
				{
					object r = m.Invoke(b, a);
					if (r is IEnumerator e) b.StartCoroutine(e);
				});
			}
			if (!found) Debug.LogError("RPC call failed because the function '" + name + "' does not exist in any script attached to'" + view.gameObject.name + "'");
		}
		static MethodInfo RpcMethod(Type type, string name)
		{
			for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
				foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
					if (m.Name == name && m.IsDefined(typeof(RPC), false)) return m;
			return null;
		}

		// ---- state synchronization ----
		static void SyncState()
		{
			if (isServer && !peers.Any(p => p.ready)) return;
			foreach (NetworkView v in views.Values.ToList())
			{
				MonoBehaviour observed = v == null ? null : v.observed as MonoBehaviour;
				if (observed == null || !v.isMine || !v.enabled || !v.gameObject.activeInHierarchy || v.stateSynchronization == NetworkStateSynchronization.Off) continue;
				BitStream s = new BitStream { isWriting = true };
				Serialize(observed, s, new NetworkMessageInfo { sender = player, timestamp = time, networkView = v });
				if (s.values.Count == 0) continue;
				byte[] frame;
				try { frame = Wire.Frame(Msg.State, w => { w.Write(v.viewID.id); w.Write(me); w.Write(time); Wire.WriteValues(w, s.values); }); }
				catch (ArgumentException e) { Debug.LogError("State of " + v.viewID + " not sent: " + e.Message); continue; }
				foreach (Peer p in Linked()) p.Send(frame);
			}
		}
		static void Serialize(MonoBehaviour observed, BitStream s, NetworkMessageInfo info)
		{
			MethodInfo m = observed.Method("OnSerializeNetworkView", 2);
			if (m != null) Engine.Guard(observed, "OnSerializeNetworkView", () => m.Invoke(observed, new object[] { s, info }));
		}

		// ---- destroy and buffer ----
		public static void Destroy(NetworkViewID id)
		{
			byte[] frame = Wire.Frame(Msg.Destroy, w => w.Write(id.id));
			if (isServer) { Forward(frame, me); buffer.RemoveAll(b => b.viewIds.Contains(id.id)); }
			else if (isClient) server.Send(frame);
			DestroyLocal(id.id);
		}
		public static void Destroy(GameObject g)
		{
			NetworkView v = g == null ? null : g.GetComponent<NetworkView>();
			if (v != null && v.viewID.id != 0) Destroy(v.viewID);
			else if (g != null) Object.Destroy(g);
		}
		static void DestroyLocal(int id)
		{
			NetworkView v = Find(id);
			views.Remove(id);
			if (v != null) Object.Destroy(v.gameObject);
		}
		/// <summary>Destroys every object whose view the player owns, on all peers, and drops their buffered calls.</summary>
		public static void DestroyPlayerObjects(NetworkPlayer p)
		{
			foreach (NetworkView v in views.Values.ToList())
				if (v != null && v.viewID.owner == p) Destroy(v.viewID);
		}
		public static void RemoveRPCs(NetworkPlayer p) { buffer.RemoveAll(b => b.sender == p.id); }
		public static void RemoveRPCs(NetworkViewID id) { buffer.RemoveAll(b => b.rpc && b.viewIds[0] == id.id); }
	}

	/// <summary>The host list lives in a folder (env MASTER_SERVER_DIR, default .run/masterserver): one
	/// file per running server, rewritten every 2 s; files not refreshed for 15 s or whose process is
	/// gone are dropped; a folder that can't be used answers OnFailedToConnectToMasterServer. Never
	/// connects to ipAddress.</summary>
	public static class MasterServer
	{
		public static string ipAddress = "";
		public static int port = 23466;
		public static int updateRate = 60;
		public static bool dedicatedServer;
		static string regType, regName, regComment, lastText, requested;
		static DateTime lastWrite;
		static List<HostData> hosts = new List<HostData>();

		internal static string Folder
		{
			get
			{
				string d = Environment.GetEnvironmentVariable("MASTER_SERVER_DIR");
				return Path.GetFullPath(string.IsNullOrEmpty(d) ? Path.Combine(".run", "masterserver") : d);
			}
		}
		static string MyFile { get { return Path.Combine(Folder, Environment.ProcessId + "-" + Network.listenPort + ".host"); } }

		public static void RegisterHost(string gameType, string gameName, string comment)
		{
			Network.Hook();
			MasterServerEvent ev = !Network.isServer ? MasterServerEvent.RegistrationFailedNoServer
				: string.IsNullOrEmpty(gameType) ? MasterServerEvent.RegistrationFailedGameType
				: string.IsNullOrEmpty(gameName) ? MasterServerEvent.RegistrationFailedGameName
				: MasterServerEvent.RegistrationSucceeded;
			if (ev == MasterServerEvent.RegistrationSucceeded)
			{
				regType = gameType; regName = gameName; regComment = comment ?? "";
				if (!Write(true)) return;
			}
			Network.Later(() => Network.Broadcast("OnMasterServerEvent", ev));
		}
		public static void UnregisterHost()
		{
			if (regType == null) return;
			regType = null; lastText = null;
			try { File.Delete(MyFile); } catch (Exception) { }
		}
		/// <summary>Reads the folder at the next frame, then sends OnMasterServerEvent(HostListReceived).</summary>
		public static void RequestHostList(string gameType) { Network.Hook(); requested = gameType ?? ""; }
		public static HostData[] PollHostList() { return hosts.ToArray(); }
		public static void ClearHostList() { hosts.Clear(); }

		internal static void Reset() { UnregisterHost(); requested = null; hosts.Clear(); dedicatedServer = false; }
		internal static void Tick()
		{
			if (regType != null && Network.isServer) Write(false);
			if (requested != null)
			{
				string type = requested;
				requested = null;
				try { hosts = Read(type); }
				catch (Exception e) { Unreachable("read the host list", e); return; }
				Network.Broadcast("OnMasterServerEvent", MasterServerEvent.HostListReceived);
			}
		}

		/// <summary>A folder that can't be used answers as an unreachable master server does.</summary>
		static void Unreachable(string what, Exception e)
		{
			Debug.LogError("MasterServer: can't " + what + ": " + e.Message);
			Network.Later(() => Network.Broadcast("OnFailedToConnectToMasterServer", NetworkConnectionError.ConnectionFailed));
		}
		static bool Write(bool force)
		{
			int self = dedicatedServer ? 0 : 1;
			string[,] fields =
			{
				{ "gameType", regType }, { "gameName", regName }, { "comment", regComment },
				{ "connectedPlayers", (Network.connections.Length + self).ToString() }, { "playerLimit", (Network.maxConnections + self).ToString() },
				{ "passwordProtected", (!string.IsNullOrEmpty(Network.incomingPassword)).ToString() }, { "useNat", Network.useNat.ToString() },
				{ "ip", "127.0.0.1" }, { "port", Network.listenPort.ToString() }, { "pid", Environment.ProcessId.ToString() },
			};
			string text = string.Join("\n", Enumerable.Range(0, fields.GetLength(0)).Select(i => fields[i, 0] + "=" + Uri.EscapeDataString(fields[i, 1])));
			if (!force && text == lastText && (DateTime.UtcNow - lastWrite).TotalSeconds < 2) return true;
			try
			{
				Directory.CreateDirectory(Folder);
				string tmp = MyFile + ".tmp";
				File.WriteAllText(tmp, text);
				File.Move(tmp, MyFile, true);
				lastText = text; lastWrite = DateTime.UtcNow;
				return true;
			}
			catch (Exception e) { regType = null; Unreachable("write the host list entry", e); return false; }
		}
		static List<HostData> Read(string gameType)
		{
			List<HostData> list = new List<HostData>();
			if (!Path.Exists(Folder)) return list;
			foreach (string f in Directory.GetFiles(Folder, "*.host"))
			{
				try
				{
					Dictionary<string, string> d = File.ReadAllLines(f).Select(l => l.Split(new[] { '=' }, 2))
						.Where(kv => kv.Length == 2).ToDictionary(kv => kv[0], kv => Uri.UnescapeDataString(kv[1]));
					if ((DateTime.UtcNow - File.GetLastWriteTimeUtc(f)).TotalSeconds > 15 || !Alive(int.Parse(d["pid"])))
					{
						File.Delete(f);
						continue;
					}
					if (d["gameType"] != gameType) continue;
					list.Add(new HostData
					{
						gameType = d["gameType"], gameName = d["gameName"], comment = d["comment"],
						connectedPlayers = int.Parse(d["connectedPlayers"]), playerLimit = int.Parse(d["playerLimit"]),
						passwordProtected = bool.Parse(d["passwordProtected"]), useNat = bool.Parse(d["useNat"]),
						ip = new[] { d["ip"] }, port = int.Parse(d["port"]), guid = Path.GetFileNameWithoutExtension(f),
					});
				}
				catch (Exception) { }
			}
			return list;
		}
		static bool Alive(int pid)
		{
			try { using (Process p = Process.GetProcessById(pid)) return !p.HasExited; }
			catch (Exception) { return false; }
		}
	}
}
