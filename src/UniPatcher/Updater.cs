using System.Collections;
using System.Collections.Generic;
using System.Text;
using System;
using System.Net.Sockets;
using System.Xml;
using System.Text.RegularExpressions;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Core;
using UnityEngine;
using System.Security.Cryptography;


using ICSharpCode.SharpZipLib.Zip;
using System.IO;

#if UNITY_DESKTOP
#endif

namespace UniPatcher
{
  class FileInfo
  {
    public string filename = null;
    public string hash = null;
    public long size;

    public string relFilename
    {
      get { return filename.Substring(Updater.dataPath.Length); }
    }
  }

  class DownloadInfo
  {
    public string filename = null;
    public string hash = null;
    public long size;
    public string compressedHash = null;
    public long compressedSize;
    public float downloadProgress = -1.0f;

    public DownloadInfo(string filename, string hash, long size, string compressedHash, long compressedSize)
    {
      this.filename = filename;
      this.hash = hash;
      this.size = size;
      this.compressedHash = compressedHash;
      this.compressedSize = compressedSize;
    }
  }

/// <summary>
///   Unipatcher updater
/// </summary>
public class Updater : MonoBehaviour {
	private const string suffix = ".upd";
	public VersionInfo versionInfoPrefab;
	public string mainSceneName = string.Empty;
	[HideInInspector]
	public string root_HTTP_URL = string.Empty;
	[HideInInspector]
	public int numTotalOperations;
	[HideInInspector]
	public int currentOpIndex;
	
	private Phase _phase;
	private string _progressAction = string.Empty;
	private string _progressDetails = string.Empty;
	private bool _needRestart;
	private bool _restartAsAdmin;
	
	private string remoteFilelistData = string.Empty;
	private List<FileInfo> fileInfoList = new List<FileInfo>();
	private List<DownloadInfo> downloadList = new List<DownloadInfo>();
	
	public GUIStyle style_downloadList;
	
	public static string dataPath = string.Empty;

	public string channel = "latest"; // latest or test
	private string plat = "undefined";

	// PUBLIC PROPERTIES
	public string progressAction { get { return _progressAction; } }
	public string progressDetails { get { return _progressDetails; } }
	public bool needRestart { get { return _needRestart; } }
	public bool needRestartAsAdmin { get { return _restartAsAdmin; } }
	public bool hasError { get { return _phase == Phase.ERROR; } }
	public bool done { get { return _phase == Phase.DONE; } }
	
	// PRIVATE VARIABLES & METHODS
	private bool showDebug = false;

	private Vector2 scrollPos = Vector2.zero;
	
	void OnEnable() {
		dataPath = Application.dataPath;
		dataPath = dataPath.Substring(0, dataPath.LastIndexOf('/'));

		if (root_HTTP_URL.EndsWith("/")) {
			root_HTTP_URL = root_HTTP_URL.Substring(0, root_HTTP_URL.Length - 1);
		}	
		
		switch (Application.platform) {
		case RuntimePlatform.LinuxPlayer:
			plat = "linux";
			break;
		case RuntimePlatform.OSXPlayer:
			plat = "mac";
			break;
		case RuntimePlatform.WindowsPlayer:
			plat = "win";
			break;
		case RuntimePlatform.OSXEditor:
			plat = "mac";
			break;
		case RuntimePlatform.WindowsEditor:
			plat = "win";
			break;
        default:
			Debug.LogError("Unhandled platform: " + Application.platform);
            break;
		}	
		
		if (File.Exists(dataPath + "/testchannel.txt")) {
			Debug.LogWarning("Devo usare il test channel");
			channel = "test";
		}
	}

	void OnDisable() {
		StopAllCoroutines();
	}
	
	IEnumerator Start() {
		yield return null;

		// step 1: get updated filelist.txt from website
		_progressAction = "Downloading filelist...";
		_progressDetails = string.Empty;
		string url = string.Format("{0}/{1}/{2}/filelist.txt.gz", root_HTTP_URL, plat, channel);
		Debug.Log("[UPD] GET filelist: " + url);
		WWW filelistWWW = new WWW(url);
		yield return filelistWWW;
		
		if (filelistWWW.error != null) {
			setCriticalError("Error downloading filelist from server");
			yield break;
		}
		
		Debug.Log("[UPD] Extracting filelist");
		_progressAction = "Extracting filelist...";
		_progressDetails = string.Empty;
		
		StringBuilder sb = new StringBuilder();
		// this will decompress a GZIP'ed array of bytes into a string (UTF-8)
		MemoryStream ms = new MemoryStream(filelistWWW.bytes);
		Decoder utf8 = Encoding.UTF8.GetDecoder();
		using (GZipInputStream gzipStream = new GZipInputStream(ms))
		{
		    byte[] buffer = new byte[1024];
		    char[] chars = new char[1024];
		    while (true)
		    {
				int read = gzipStream.Read(buffer, 0, buffer.Length);
		        if (read <= 0)
		            break;
				
				sb.Append(chars, 0, utf8.GetChars(buffer, 0, read, chars, 0));
		    }
		}
		remoteFilelistData = sb.ToString();
		filelistWWW.Dispose();
		filelistWWW = null;

		_phase = Phase.SCANNING_LOCAL_FILES;
		StartCoroutine(_scanLocalFiles());
	}
	
	IEnumerator _scanLocalFiles() {
		Debug.Log("[UPD] Local file scan");
		// step 2: scan local files - hash them
		_progressAction = "Checking local files...";
		_progressDetails = string.Empty;
		
		yield return null;
		
		fileInfoList.Clear();
		if (!Directory.Exists(dataPath)) {
			Debug.LogWarning("DataPath dir not found (ignore in editor)");
		} else {
			string[] filePaths = Directory.GetFiles(dataPath, "*.*", SearchOption.AllDirectories);
			numTotalOperations = filePaths.Length;
			for (int i = 0; i < filePaths.Length; i++) {
				string filename = filePaths[i];
				filename = filename.Replace("\\", "/");
				
				if (filename.EndsWith("/output_log.txt")) continue;
				if (filename.EndsWith("/filelist.txt")) continue;
				if (filename.EndsWith(".DS_Store")) continue;
				if (filename.EndsWith(".old")) continue;
				if (filename.EndsWith(suffix)) continue;
				
				string shortName = filename.Substring(filename.LastIndexOf('/') + 1);
				_progressDetails = shortName;
				
				FileInfo fi = new FileInfo();
				fi.filename = filename;
				fi.size = new System.IO.FileInfo(fi.filename).Length;
				if (fi.size > 1024 * 1024) yield return null;
				fi.hash = _computeFileHash(fi.filename);
				fileInfoList.Add(fi);
				
				currentOpIndex++;
			}
		}

		yield return null;
		
		_phase = Phase.SCANNED_LOCAL_FILES;
	}

	private void setCriticalError(string msg) {
		Debug.LogError("[Updater] " + msg);
		_phase = Phase.ERROR;
		_progressAction = "ERROR";
		_progressDetails = msg;
		
		StopAllCoroutines();
	}
	
	void Update() {
		if (_phase == Phase.ERROR) return;
		
		if (_phase == Phase.SCANNED_LOCAL_FILES && remoteFilelistData != string.Empty) {
			_phase = Phase.DOWNLOADING;
			StartCoroutine(DownloadAll(dataPath));
		}
	}

	private void _computeDownloadList() {
		Debug.Log("[Updater] Computing download list");
		
		XmlDocument doc = new XmlDocument();
		doc.LoadXml(remoteFilelistData);
		XmlNode xmlFilelist = doc.FirstChild;
		
		foreach (XmlNode xmlNode in xmlFilelist.ChildNodes) {
			if (xmlNode.Name != "f") continue;

			string fName = xmlNode.Attributes["n"].InnerText;
			string fHash = xmlNode.Attributes["h"].InnerText;
			long fSize = long.Parse(xmlNode.Attributes["s"].InnerText);
			string cHash = xmlNode.Attributes["ch"].InnerText;
			long cSize = long.Parse(xmlNode.Attributes["cs"].InnerText);
			
			if (fName.EndsWith("/filelist.txt")) continue;
			
			bool found = false;
			foreach (FileInfo localFile in fileInfoList) {
				if (localFile.relFilename.ToLower() == fName.ToLower()) {
					found = true;
					if (localFile.hash != fHash) {
						Debug.Log("[UPD] File is changed: " + localFile.relFilename);
						downloadList.Add(new DownloadInfo(fName, fHash, fSize, cHash, cSize));
					}
					break;					
				}
			}
			
			if (!found) {
				Debug.Log("[UPD] File is new: " + fName);
				downloadList.Add(new DownloadInfo(fName, fHash, fSize, cHash, cSize));
			}
		}		
	}
	
	private static bool _haveWritingPermission() {
		string programFilesPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
		if (programFilesPath != string.Empty && Application.dataPath.Contains(programFilesPath)) return false; // no Program Files folder off Windows
		if (Application.dataPath.Contains("Program Files")) return false;
		return true;
	}

	IEnumerator DownloadAll(string saveDir) {
		// step 3: cycle through all downloadList items and download them
		
		// compute list of files needed to download
		_computeDownloadList();
		if (downloadList.Count != 0) _needRestart = true;
		
		// do we have a problem? does Unity live in Program Files? Restart as admin
		if (downloadList.Count != 0 && !_haveWritingPermission() && !_IsAdministrator()) {
			_phase = Phase.DONE;
			_needRestart = true;
			_restartAsAdmin = true;
			_progressAction = string.Empty;
			_progressDetails = "Administrator rights are required to complete the update";
			yield break;
		}
		
		numTotalOperations = downloadList.Count * 2;
		currentOpIndex = 0;
		foreach (DownloadInfo di in downloadList) {
			string shortName = di.filename.Substring(di.filename.LastIndexOf('/') + 1);
			if (!Path.GetFullPath(saveDir + di.filename).StartsWith(Path.GetFullPath(saveDir + "/"))) {
				setCriticalError("Invalid file name: " + di.filename);
				yield break;
			}
			
			_progressAction = "Downloading 0%";
			_progressDetails = shortName;

			string URL = string.Format("{0}/{1}/{2}{3}{4}", root_HTTP_URL, plat, channel, di.filename, suffix);
			Debug.Log("[UPD] GET " + URL);
			
			// now extract hostname from URL
			string host = URL.Replace("http://", string.Empty);
			int firstSlashPos = host.IndexOf('/');
			string uri = host.Substring(firstSlashPos);
			host = host.Substring(0, firstSlashPos);
			// Create new TCP connection
			using Socket clientSock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);
			clientSock.Connect(host, 80); // always http://
			NetworkStream networkStream = new NetworkStream(clientSock);
			
			// now contruct complete HTTP request string
			string query = "";
			query += "GET " + uri.Replace(" ", "%20") + " HTTP/1.0\r\n";
			query += "Host: " + host + "\r\n";
			query += "User-Agent: UniPatcher\r\n";
			query += "Connection: close\r\n";
			query += "\r\n";

			// send it
			byte[] bytes = Encoding.Default.GetBytes(query);
			networkStream.Write(bytes, 0, bytes.Length);
			
			// and then go on reading response
			// response will be not too big (http headers only) so we can read it as text
			BinaryReader bReader = new BinaryReader(networkStream, Encoding.Default);
			string response = "";
			string line;
			do {
				line = "";
				char currC = '\0';
				while (true) {
					currC = bReader.ReadChar(); // this is great efficiency...
					if (currC == '\r') {
						break;
					}
					line += currC;
				}
				currC = bReader.ReadChar(); // \n - don't care
				response += line + "\r\n";
			} while (line.Length > 0);                                  // read all lines until an empty line

			// answer should be HTTP 200 and should have Content-Length
			Regex reContentLength = new Regex(@"(?<=Content-Length:\s)\d+", RegexOptions.IgnoreCase);
			
			uint contentLength = uint.Parse(reContentLength.Match(response).Value);
			
			// now we read contentLength from network stream and write it to local file
			string localFilename = saveDir + di.filename + suffix;
			string dir = localFilename;
			dir = dir.Substring(0, dir.LastIndexOf('/'));
			if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
			using FileStream fileStream = new FileStream(localFilename, FileMode.Create);
			
			// read as soon as packets are received (or the server closes), otherwise wait for them
			byte[] buffer = new byte[4096];
			int receivedBytes = 0;
			while (receivedBytes < contentLength) {
				if (networkStream.DataAvailable || clientSock.Poll(0, SelectMode.SelectRead)) {
					int readBytes = networkStream.Read(buffer, 0, buffer.Length);
					if (readBytes == 0) {
						setCriticalError("Downloaded file is corrupted: " + di.filename);
						yield break;
					}
					receivedBytes += readBytes;
					// write bytes to file
					fileStream.Write(buffer, 0, readBytes);
					di.downloadProgress = (float)receivedBytes / (float)contentLength;
					_progressAction = string.Format("Downloading {0}%", Mathf.RoundToInt(di.downloadProgress * 100f));
					_progressDetails = shortName;
				} else {
					yield return null;	// wait until data is available
				}
			}
			di.downloadProgress = 1f;
			_progressAction = "Downloading 100%";
			_progressDetails = shortName;
			
			fileStream.Flush();
			fileStream.Close();
			clientSock.Close();
			
			_progressAction = "Validating";
			_progressDetails = shortName;
			
			yield return null;
			
			if (di.compressedSize != contentLength) {
				Debug.LogError("Downloaded a corrupted file " + uri + " SIZE DIFFER");
				Debug.LogError("Expected size: " + di.compressedSize);
				Debug.LogError("Downloaded size: " + contentLength);
				
				setCriticalError("Downloaded file is corrupted: " + di.filename);
				yield break;
			}
			if (di.compressedHash != _computeFileHash(localFilename)) {
				Debug.LogError("Downloaded a corrupted file " + uri + " HASH DIFFER");
				
				setCriticalError("Downloaded file is corrupted: " + di.filename);
				yield break;
			}
			
            currentOpIndex += 1;
		}
		
		// see if all files are downloaded
		bool allDownloaded = _areAllFilesDownloaded();
		if (!allDownloaded) {
			setCriticalError("Not all files were downloaded");
			yield break;
		}
		
		// now rename current files as .old and move downloaded files into the correct folder
		// update files are supposed to be GZIP'ed - so must be manually decompressed
		_progressAction = "Extracting";
		foreach (DownloadInfo di in downloadList) {
			string shortName = di.filename.Substring(di.filename.LastIndexOf('/') + 1);
			
			_progressDetails = shortName;
			yield return null;
			
			string localFilename = saveDir + di.filename + suffix;
			string plainFilename = localFilename.Substring(0, localFilename.LastIndexOf(suffix));
			if (File.Exists(plainFilename)) {
				if (File.Exists(plainFilename + ".old")) {
					File.Delete(plainFilename + ".old");
				}
				_moveFile(plainFilename, plainFilename + ".old");
			}
			_decompress(localFilename, plainFilename);
			File.Delete(localFilename);
			if (di.hash != _computeFileHash(plainFilename)) {
				Debug.LogError("Uncompressed file is corrupted (HASH DIFFER) " + plainFilename);
			}
            currentOpIndex += 1;
		}
		
		// done!
		_phase = Phase.DONE;
		_progressAction = "All done";
		_progressDetails = string.Empty;
        currentOpIndex = 1;
        numTotalOperations = 1;	// so progressbar goes to 100%
	}
	
	private bool _areAllFilesDownloaded() {
		foreach (DownloadInfo di in downloadList) {
			if (di.downloadProgress != 1f) return false;
		}
		return true;
	}
	
	private static void _decompress(string srcFilename, string destFilename) {
		byte[] dataBuffer = new byte[4096];
		using (Stream fs = new FileStream(srcFilename, FileMode.Open, FileAccess.Read))
		using (GZipInputStream gzipStream = new GZipInputStream(fs))
		using (FileStream fsOut = File.Create(destFilename))
			StreamUtils.Copy(gzipStream, fsOut, dataBuffer);		
	}
	
	private static string _computeFileHash(string filename) {
		if (!File.Exists(filename)) return string.Empty;
		
		MD5 md5 = MD5.Create();
		StringBuilder sb = new StringBuilder();

		using (FileStream fs = File.OpenRead(filename))
		    foreach (byte b in md5.ComputeHash(fs))
		        sb.Append(b.ToString("x2").ToLower());

		return sb.ToString();
	}

	private static void _moveFile(string src, string dest) {
		File.Move(src, dest);
	}
	
	static bool _IsAdministrator() {
		string[] args = Environment.GetCommandLineArgs();
		if (args.Length > 1 && args[1] == "admin") return true;
		return false;
	}
}
}
