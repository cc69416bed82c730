using System;
using System.Collections.Generic;
using UnityEngine;

public class ServerList {
	
	private List<ServerInfo> _servers = new List<ServerInfo>();
	
	
	public ServerList() {
		
	}
	
	public int serverCount {
		get { return _servers.Count; }
	}
	
	public ServerInfo getServer(int index) {
		return _servers[index];
	}
	
	/// <summary>
	/// A host is matched on its first IP and its port. On a match the stored HostData is updated in
	/// place and marked alive, so ServerInfo references held elsewhere stay valid.
	/// </summary>
	public void addServer(HostData hd) {
		
		for (int i = 0; i < _servers.Count; i++) {
			HostData storedHost = _servers[i].hostData;
			if (hd.ip[0] == storedHost.ip[0] && hd.port == storedHost.port) {
				// Found it! just update
				storedHost.connectedPlayers = hd.connectedPlayers;
				storedHost.playerLimit = hd.playerLimit;
				storedHost.comment = hd.comment;
				_servers[i].alive = true;
				return;
			}
		}
		
		ServerInfo serverInfo = new ServerInfo();
		serverInfo.hostData = hd;
		serverInfo.alive = true;
		_servers.Add(serverInfo);
		
	}
	
	/// <summary>
	/// Call before feeding a fresh host list through addServer, then call endUpdate; skipping this
	/// step means nothing is ever removed.
	/// </summary>
	public void startUpdate() {
		for (int i = 0; i < _servers.Count; i++) {
			// Assume that the servers are dead until we see them in the next update
			_servers[i].alive = false;
		}
	}
	
	public void endUpdate() {
		// All servers that have not been marked alive (by addServer after startUpdate)
		// will be deleted here
		
		List<ServerInfo> deleteList = new List<ServerInfo>();
		
		for (int i = 0; i < _servers.Count; i++) {
			if (!_servers[i].alive) {
				deleteList.Add(_servers[i]);
			}
		}
		
		for (int i = 0; i < deleteList.Count; i++) {
			HostData hd = deleteList[i].hostData;
			
			// Find it

			int serverIndex = -1;
			for (int j = 0; j < _servers.Count; j++) {
				// Matched by reference, so only the exact HostData stored in the list counts.
				if (_servers[j].hostData == hd) {
					serverIndex = j;
					break;
				}
			}
			
			if (serverIndex == -1) { throw new Exception("Server not found"); }
			
			_servers.RemoveAt(serverIndex);
		}
		
		
		// Ok, we are done!
		
		_updateServers();
	}
	
	/// <summary>
	/// Reparses each server's comment; the list keeps its order.
	/// </summary>
	private void _updateServers() {
		for (int i = 0; i < _servers.Count; i++) {
			_servers[i].update();
		}
	}
	
}
