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
}
