// Stand-in for the game engine's network transport (UnityEngine's legacy networking layer):
// one TCP connection per peer on 127.0.0.1, read on its own thread into the queue that
// Network pumps on the main thread each frame. Pings are answered here, off the main thread.
// Wire: a frame is [int32 length][byte Msg kind][payload], written with BinaryWriter (little
// endian, strings length-prefixed UTF-8); RPC and state values are a count and tagged values.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;

namespace UnityEngine
{
	internal enum Msg : byte { Hello = 1, Welcome, Refuse, Bye, Ping, Pong, Instantiate, Rpc, State, Destroy }

	/// <summary>A frame from a peer; data null when the connection closed, empty when a server accepted it.</summary>
	internal class Incoming
	{
		internal readonly Peer from;
		internal readonly byte[] data;
		internal Incoming(Peer from, byte[] data) { this.from = from; this.data = data; }
	}

	internal class Peer
	{
		readonly TcpClient tcp;
		readonly ConcurrentQueue<Incoming> inbox;
		readonly bool toServer;
		readonly object sendLock = new object();
		readonly Queue<double> pings = new Queue<double>();
		bool closed;
		internal int player = -1;
		internal bool ready;

		internal Peer(TcpClient tcp, ConcurrentQueue<Incoming> inbox, bool toServer)
		{
			this.tcp = tcp; this.inbox = inbox; this.toServer = toServer;
			tcp.NoDelay = true;
		}
		internal void Start() { new Thread(Read) { IsBackground = true, Name = "network peer" }.Start(); }

		internal void Send(byte[] frame)
		{
			lock (sendLock)
			{
				if (closed) return;
				try { tcp.GetStream().Write(frame, 0, frame.Length); } catch (Exception) { }
			}
		}
		/// <summary>Graceful: no more sends, the other side reads what was sent then sees the end.</summary>
		internal void Close(bool graceful)
		{
			lock (sendLock)
			{
				if (closed) return;
				closed = true;
				try { if (graceful) tcp.Client.Shutdown(SocketShutdown.Send); else tcp.Close(); } catch (Exception) { }
			}
		}
		/// <summary>Milliseconds, the mean of the last five ping round trips; -1 before the first.</summary>
		internal int AveragePing { get { lock (pings) return pings.Count == 0 ? -1 : (int)Math.Round(pings.Average()); } }

		void Read()
		{
			try
			{
				NetworkStream s = tcp.GetStream();
				byte[] head = new byte[4];
				while (ReadAll(s, head, 0, 4))
				{
					int n = BitConverter.ToInt32(head, 0);
					if (n < 1 || n > (1 << 24)) break;
					byte[] f = new byte[n + 4];
					head.CopyTo(f, 0);
					if (!ReadAll(s, f, 4, n)) break;
					if (f[4] == (byte)Msg.Ping)
					{
						double t = BitConverter.ToDouble(f, 5);
						Send(Wire.Frame(Msg.Pong, w => { w.Write(t); w.Write(Network.time); }));
					}
					else if (f[4] == (byte)Msg.Pong) Ponged(BitConverter.ToDouble(f, 5), BitConverter.ToDouble(f, 13));
					else inbox.Enqueue(new Incoming(this, f));
				}
			}
			catch (Exception) { }
			lock (sendLock) { closed = true; tcp.Close(); }
			inbox.Enqueue(new Incoming(this, null));
		}
		void Ponged(double sent, double peerTime)
		{
			double now = Network.LocalTime, rtt = now - sent;
			lock (pings) { pings.Enqueue(rtt * 1000); if (pings.Count > 5) pings.Dequeue(); }
			if (toServer && !closed) Network.offset = peerTime + rtt / 2 - now;
		}
		static bool ReadAll(Stream s, byte[] b, int at, int n)
		{
			while (n > 0)
			{
				int got = s.Read(b, at, n);
				if (got <= 0) return false;
				at += got; n -= got;
			}
			return true;
		}
	}

	internal static class Wire
	{
		internal static byte[] Frame(Msg kind, Action<BinaryWriter> body)
		{
			MemoryStream ms = new MemoryStream();
			BinaryWriter w = new BinaryWriter(ms);
			w.Write(0);
			w.Write((byte)kind);
			if (body != null) body(w);
			w.Flush();
			byte[] b = ms.ToArray();
			BitConverter.GetBytes(b.Length - 4).CopyTo(b, 0);
			return b;
		}
		internal static BinaryReader Reader(byte[] frame) { return new BinaryReader(new MemoryStream(frame, 5, frame.Length - 5)); }

		internal static void Write(BinaryWriter w, Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
		internal static void Write(BinaryWriter w, Quaternion q) { w.Write(q.x); w.Write(q.y); w.Write(q.z); w.Write(q.w); }
		internal static Vector3 ReadVector3(BinaryReader r) { return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); }
		internal static Quaternion ReadQuaternion(BinaryReader r) { return new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); }

		/// <summary>Tags: i int, f float, b bool, s string, v Vector3, q Quaternion, n NetworkViewID, p NetworkPlayer, c char, h short.</summary>
		internal static void WriteValues(BinaryWriter w, IList<object> values)
		{
			w.Write(values.Count);
			foreach (object v in values)
			{
				switch (v)
				{
					case int i: w.Write((byte)'i'); w.Write(i); break;
					case float f: w.Write((byte)'f'); w.Write(f); break;
					case bool b: w.Write((byte)'b'); w.Write(b); break;
					case string s: w.Write((byte)'s'); w.Write(s); break;
					case Vector3 p: w.Write((byte)'v'); Write(w, p); break;
					case Quaternion q: w.Write((byte)'q'); Write(w, q); break;
					case NetworkViewID id: w.Write((byte)'n'); w.Write(id.id); w.Write(id.ownerP.id); break;
					case NetworkPlayer pl: w.Write((byte)'p'); w.Write(pl.id); break;
					case char c: w.Write((byte)'c'); w.Write((ushort)c); break;
					case short h: w.Write((byte)'h'); w.Write(h); break;
					default: throw new ArgumentException("Unsupported type for a network message: " + (v == null ? "null" : v.GetType().Name));
				}
			}
		}
		internal static object[] ReadValues(BinaryReader r)
		{
			object[] a = new object[r.ReadInt32()];
			for (int k = 0; k < a.Length; k++)
			{
				switch ((char)r.ReadByte())
				{
					case 'i': a[k] = r.ReadInt32(); break;
					case 'f': a[k] = r.ReadSingle(); break;
					case 'b': a[k] = r.ReadBoolean(); break;
					case 's': a[k] = r.ReadString(); break;
					case 'v': a[k] = ReadVector3(r); break;
					case 'q': a[k] = ReadQuaternion(r); break;
					case 'n': a[k] = new NetworkViewID { id = r.ReadInt32(), ownerP = new NetworkPlayer(r.ReadInt32()) }; break;
					case 'p': a[k] = new NetworkPlayer(r.ReadInt32()); break;
					case 'c': a[k] = (char)r.ReadUInt16(); break;
					case 'h': a[k] = r.ReadInt16(); break;
					default: throw new InvalidDataException("bad value tag");
				}
			}
			return a;
		}
	}
}
