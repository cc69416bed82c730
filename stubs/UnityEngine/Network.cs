// Stand-in for the game engine's legacy networking (UnityEngine: Network, NetworkView, RPC,
// BitStream, MasterServer) between game processes on this machine.
// SKELETON: declarations only; the network issue fills in the transport.
using System;
using System.Collections.Generic;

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

	public struct NetworkPlayer
	{
		internal int id;
		internal NetworkPlayer(int id) { this.id = id; }
		public string ipAddress { get { return "127.0.0.1"; } }
		public int port { get { return 0; } }
		public string guid { get { return id.ToString(); } }
		public string externalIP { get { return ipAddress; } }
		public static bool operator ==(NetworkPlayer a, NetworkPlayer b) { return a.id == b.id; }
		public static bool operator !=(NetworkPlayer a, NetworkPlayer b) { return a.id != b.id; }
		public override bool Equals(object o) { return o is NetworkPlayer && ((NetworkPlayer)o).id == id; }
		public override int GetHashCode() { return id; }
		public override string ToString() { return id.ToString(); }
	}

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
		public override string ToString() { return "ViewID " + id; }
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
		public void RPC(string name, RPCMode mode, params object[] args) { }
		public void RPC(string name, NetworkPlayer target, params object[] args) { }
		public void SetScope(NetworkPlayer player, bool relevancy) { }
	}

	public static class Network
	{
		public static bool isServer, isClient;
		public static int maxConnections;
		public static string incomingPassword = "";
		public static float sendRate = 15;
		public static bool isMessageQueueRunning = true;
		public static NetworkPlayer player { get { return new NetworkPlayer(0); } }
		public static NetworkPlayer[] connections { get { return new NetworkPlayer[0]; } }
		public static double time { get { return Time.realtimeSinceStartup; } }
		public static NetworkPeerType peerType { get { return isServer ? NetworkPeerType.Server : isClient ? NetworkPeerType.Client : NetworkPeerType.Disconnected; } }
		public static NetworkConnectionError InitializeServer(int connections, int port, bool useNat) { return NetworkConnectionError.NoError; }
		public static void InitializeSecurity() { }
		public static NetworkConnectionError Connect(HostData host, string password) { return NetworkConnectionError.NoError; }
		public static NetworkConnectionError Connect(string ip, int port, string password) { return NetworkConnectionError.NoError; }
		public static void Disconnect() { }
		public static void Disconnect(int timeout) { }
		public static void CloseConnection(NetworkPlayer target, bool sendDisconnectionNotification) { }
		public static Object Instantiate(Object prefab, Vector3 position, Quaternion rotation, int group) { return Object.Instantiate(prefab, position, rotation); }
		public static void Destroy(NetworkViewID id) { }
		public static void Destroy(GameObject g) { }
		public static void DestroyPlayerObjects(NetworkPlayer p) { }
		public static void RemoveRPCs(NetworkPlayer p) { }
		public static void RemoveRPCs(NetworkViewID id) { }
		public static int GetAveragePing(NetworkPlayer p) { return 0; }
		public static ConnectionTesterStatus TestConnectionNAT() { return TestConnectionNAT(false); }
		public static ConnectionTesterStatus TestConnectionNAT(bool forceTest) { return ConnectionTesterStatus.PublicIPIsConnectable; }
	}

	public static class MasterServer
	{
		public static string ipAddress = "";
		public static int port = 23466;
		public static int updateRate = 60;
		public static bool dedicatedServer;
		public static void RegisterHost(string gameType, string gameName, string comment) { }
		public static void UnregisterHost() { }
		public static void RequestHostList(string gameType) { }
		public static HostData[] PollHostList() { return new HostData[0]; }
		public static void ClearHostList() { }
	}
}
