/*
 * Asks the local router, through UPnP, to forward one UDP port to this machine. OpenFirewallPort
 * walks the network interfaces that are not down and picks a local address and candidate gateway
 * addresses for each. Gateways come from the interface, from the macOS route command through
 * GatewayRetriever, or are guessed, and each pair goes to _openFirewallPort. That discovers the
 * device with an SSDP search and downloads its description, which also sets urlBase and
 * routerName, then posts an AddPortMapping SOAP request to the WAN IP and WAN PPP connection
 * services. Discovery must run before the request because the request URI is built from urlBase,
 * and the upnpSuccess flag stops the remaining interface and gateway attempts.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics;
using Debug = UnityEngine.Debug;
using System.Xml;

using UnityEngine;

//class which actually executes commands on the system
class GatewayRetriever
{
  public static string retrieveDefaultGatewayIP()
  {
    Debug.Log("[UPnP.retrieveDefaultGatewayIP]");

    string curPath = Application.dataPath;
    // The working directory is the folder above Application.dataPath with a trailing slash, so
    // "/Apps/Game.app/Contents" becomes "/Apps/Game.app/".
    curPath = curPath.Substring(0, curPath.LastIndexOf(@"/")) + "/";
    ProcessStartInfo psi = new ProcessStartInfo();
    psi.FileName = "route";
    psi.Arguments = "-n get default";
    psi.WorkingDirectory = curPath;
    psi.CreateNoWindow = true;
    psi.UseShellExecute = false;
    psi.WindowStyle = ProcessWindowStyle.Hidden;
    // Redirection requires UseShellExecute to be off; without it StandardOutput could not be read
    // below.
    psi.RedirectStandardOutput = true;
    psi.RedirectStandardError = true;

    Debug.Log("CMDLINE: " + psi.FileName + " " + psi.Arguments);

    using Process p = System.Diagnostics.Process.Start(psi);
    // ReadToEnd blocks until the command closes its output, so this call waits for route to finish
    // writing.
    string res = p.StandardOutput.ReadToEnd(); //The output result
    Debug.Log(res);

    string[] words;
    string delimStr = "\n";
    char[] delimiter = delimStr.ToCharArray();

    // Splitting on "\n" alone with empty entries removed drops blank lines; any "\r" left on a
    // line is removed by the Trim below.
    words = res.Split(delimiter, System.StringSplitOptions.RemoveEmptyEntries);
    foreach(string s in words)
    {
      string line = s.Trim();
      if(line.StartsWith("gateway"))
      {
        //extract the gateway IP address
        string[] words2;
        words2 = line.Split(' ');
        return words2[1].Trim();
      }
    }

    throw new System.Exception("Can't find default gateway");
  }
}



//underlying class which allows uPnP capability to port forward
public class UPnP
{

  /// <summary>
  /// Set by openPortFromService once a router accepts a mapping; OpenFirewallPort reads it to stop
  /// trying more interfaces and gateways.
  /// </summary>
  public bool upnpSuccess = false;
  /// <summary>
  /// Prefix joined with the control URL to build the SOAP address; getServicesFromDevice sets it
  /// from the location URL, and the description's URLBase replaces it when present.
  /// </summary>
  private string urlBase = string.Empty;
  public string routerName = string.Empty;

  /// <summary>
  /// An exception in one gateway attempt or in one interface is logged and the loop goes on, so a
  /// failing adapter does not stop the rest.
  /// </summary>
  public void OpenFirewallPort(int port)
  {
    System.Net.NetworkInformation.NetworkInterface[] nic = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
    foreach(System.Net.NetworkInformation.NetworkInterface ni in nic)
    {
      if(ni.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Down)
        continue;

      if(this.upnpSuccess == true)
        break;
      try
      {
        if(ni.GetIPProperties().UnicastAddresses.Count == 0)       //unspecified e.g. mobile data (2g, 3g, 4g)
          continue;
        // With more than one unicast address the second is used, otherwise the first; an interface
        // whose chosen address is the IPv4 loopback is skipped.
        string localmachineIP = ni.GetIPProperties().UnicastAddresses[0].Address.ToString();
        if(ni.GetIPProperties().UnicastAddresses.Count > 1)
        {
          localmachineIP = ni.GetIPProperties().UnicastAddresses[1].Address.ToString();
        }
        if(localmachineIP == "127.0.0.1")
          continue;

        bool addressFound = false;
        foreach(System.Net.NetworkInformation.GatewayIPAddressInformation gateway in ni.GetIPProperties().GatewayAddresses)
        {
          if(this.upnpSuccess == true)
            break;

          try
          {
            string firewallIP = gateway.Address.ToString(); //usually 192.168.1.1
            if(firewallIP == "0.0.0.0")
              continue;
            addressFound = true;
            _openFirewallPort(localmachineIP, firewallIP, port);
          }
          catch(Exception e)
          {
            UnityEngine.Debug.LogError("[uPnP.OpenFirewallPort] EX: " + e.ToString());
          }
        }
        // Fallback when the interface listed no usable gateway: macOS asks the route command,
        // while other platforms guess by replacing the last octet of the local address, trying .1,
        // then .254, then .220, and stopping once upnpSuccess is set.
        if(!addressFound)
        {
          if(Application.platform == RuntimePlatform.OSXPlayer ||
             Application.platform == RuntimePlatform.OSXEditor)
          {
            // A throw from the route lookup or from this attempt is caught by the outer handler
            // and logged as a warning, and the next interface is tried.
            string firewallIP = GatewayRetriever.retrieveDefaultGatewayIP();
            _openFirewallPort(localmachineIP, firewallIP, port);
          }
          else
          {
            Debug.LogWarning("Guessing router IP");

            //our firewall address not determined?
            try
            {
              string firewallIP = localmachineIP.Substring(0, localmachineIP.LastIndexOf('.')) + ".1";
              _openFirewallPort(localmachineIP, firewallIP, port);
            }
            catch(Exception e)
            {
              UnityEngine.Debug.LogError("[uPnP.OpenFirewallPort] EX: " + e.ToString());
            }
            //try again with '254'
            if(!this.upnpSuccess)
            {
              try
              {
                string firewallIP = localmachineIP.Substring(0, localmachineIP.LastIndexOf('.')) + ".254";
                _openFirewallPort(localmachineIP, firewallIP, port);
              }
              catch(Exception e)
              {
                UnityEngine.Debug.LogError("[uPnP.OpenFirewallPort] EX: " + e.ToString());
              }
            }
            //... with '220'
            if(!this.upnpSuccess)
            {
              try
              {
                string firewallIP = localmachineIP.Substring(0, localmachineIP.LastIndexOf('.')) + ".220";
                _openFirewallPort(localmachineIP, firewallIP, port);
              }
              catch(Exception e)
              {
                UnityEngine.Debug.LogError("[uPnP.OpenFirewallPort] EX: " + e.ToString());
              }
            }
          }
        }
      }
      catch(Exception ex) 
      {
        UnityEngine.Debug.LogWarning(ex.ToString());
      }
    }
  }


  /// <summary>
  /// The device is discovered once, and both connection service types are tried with the same
  /// description; each attempt catches its own exception, so a failure with the first still lets
  /// the second run.
  /// </summary>
  private void _openFirewallPort(string machineIP, string firewallIP, int openPort)
  {
    UnityEngine.Debug.LogWarning("[UPnp.OpenFirewallPort] machineip:" + machineIP + " fw ip: " + firewallIP + " port: " + openPort.ToString());

    // An empty result, from a failed search or download, makes both openPortFromService calls
    // return without sending anything.
    string services = this.getServicesFromDevice(firewallIP);

    try
    {
      openPortFromService(services, "urn:schemas-upnp-org:service:WANIPConnection:1", machineIP, openPort);
    }
    catch(System.Exception e)
    {
      UnityEngine.Debug.LogError(e);
    }
    try
    {
      openPortFromService(services, "urn:schemas-upnp-org:service:WANPPPConnection:1", machineIP, openPort);
    }
    catch(System.Exception e)
    {
      UnityEngine.Debug.LogError(e);
    }
  }

  private string getServicesFromDevice(string firewallIP)
  {
    // SSDP discovery request sent straight to the gateway on UDP port 1900, asking for root
    // devices; MX gives the device up to 3 seconds to answer.
    string requestmsg = "M-SEARCH * HTTP/1.1\r\n" +
                        "Host:" + firewallIP + ":1900\r\n" +
                        "ST:upnp:rootdevice\r\n" +
                        "Man:\"ssdp:discover\"\r\n" +
                        "MX:3\r\n\r\n\r\n";
    string buffer = string.Empty;

    try
    {
      using Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
      IPEndPoint ip = new IPEndPoint(IPAddress.Parse(firewallIP), 1900);
      // ReceiveFrom gives up after 1500 ms and throws; the empty catch then leaves buffer empty,
      // which the check below turns into an empty result.
      s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 1500);
      byte[] bQuery = System.Text.Encoding.ASCII.GetBytes(requestmsg);
      s.SendTo(bQuery, bQuery.Length, SocketFlags.None, ip); //sendto

      IPEndPoint ep = new IPEndPoint(IPAddress.Any, 0);
      EndPoint tep = ep;
      // Only the first reply datagram is read, into a 1024-byte buffer.
      byte[] reply = new byte[1024];
      s.ReceiveFrom(reply, ref tep); //recevicefrom
      buffer = System.Text.Encoding.ASCII.GetString(reply);

    }
    catch
    {
      // do nothing because an exception means that we haven't found UPnP capable device yet
    }

    if(buffer.Length == 0)
      return string.Empty;

    string url = string.Empty;

    string[] strArray = buffer.Split(new string[] { System.Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

    foreach(string s in strArray)
    {
      if(s.ToLower().StartsWith("location"))
      {
        //取得root url
        url = s.Substring(s.IndexOf(':') + 1);
        break;
      }
    }

    // A reply without a location header gives an empty result.
    if(url.Length == 0)
      return string.Empty;

    //WebClient再請求rootDesc.xml，通過這個Desc文件描述，可以得知UPNP設備是否有映射端口功能。 
    WebClient wc = null;
    try
    {
      // The WebClient is disposed in the finally block whether the download and parse succeed or
      // throw.
      wc = new System.Net.WebClient();
      //get device desc xml...all kinds of info((Client profile) important..but we just need ralated services
      string deviceDescXml = wc.DownloadString(url);

      // Parsing sets urlBase (the location's host when the description has none) and routerName;
      // an exception here means an empty string is returned.
      this.urlBase = new Uri(url.Trim()).GetLeftPart(UriPartial.Authority);
      // The raw description text, not the parsed document, is returned; openPortFromService
      // searches it as plain text.
      this._parseDescXML(deviceDescXml);
      return deviceDescXml;

    }
    catch(Exception ex) 
    {
      UnityEngine.Debug.LogWarning("[UPnP.getServicesFromDevice] EXCEPTION " + ex.Message);
      if(ex.InnerException != null)
        Debug.Log(ex.InnerException.ToString());
    }
    finally
    {
      if(wc != null)
        wc.Dispose();
    }

    return string.Empty;
  }

  /// <summary>
  /// Returns without sending when services is empty or lacks serviceType; otherwise it maps the
  /// same UDP port number externally and internally to machineIP, and any exception is logged and
  /// rethrown, so the caller logs it too.
  /// </summary>
  private void openPortFromService(string services, string serviceType, string machineIP, int portToForward)
  {
    try
    {


      if(services.Length == 0)
        return;

      //locate the service of port mapping
      int index = services.IndexOf(serviceType);
      if(index == -1)
        return;

      string data = services.Substring(index);

      //get control url
      string controlpre = "<controlURL>";
      string controlpost = "</controlURL>";
      data = data.Substring(data.IndexOf(controlpre) + controlpre.Length);
      data = data.Substring(0, data.IndexOf(controlpost));

      /*protocal */
      string soapbody =
        "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\">\n"
        + "<s:Body>\n"
        + "<u:AddPortMapping xmlns:u=\"" + serviceType + "\">\n"
        + "<NewRemoteHost></NewRemoteHost>\n"
        + "<NewExternalPort>" + portToForward.ToString() + "</NewExternalPort>\n"
        + "<NewProtocol>UDP</NewProtocol>\n";
      soapbody += "<NewInternalPort>" + portToForward.ToString() + "</NewInternalPort>\n"
      + "<NewInternalClient>" + machineIP + "</NewInternalClient>\n"
      + "<NewEnabled>1</NewEnabled>\n"
      + "<NewPortMappingDescription>NorlaRa</NewPortMappingDescription>\n"
      + "<NewLeaseDuration>0</NewLeaseDuration>\n"
      + "</u:AddPortMapping>\n"
      + "</s:Body>\n"
      + "</s:Envelope>\n";

      byte[] body = System.Text.Encoding.ASCII.GetBytes(soapbody);

      string uri = urlBase + data;

      WebRequest webRequest = WebRequest.Create(uri);
      webRequest.Method = "POST";

      // The SOAP 1.1 binding names the action in the SOAPAction header as the quoted service type,
      // a hash and the action name.
      webRequest.Headers.Add("SOAPAction", "\"" + serviceType + "#AddPortMapping\"");
      webRequest.ContentType = "text/xml;charset=\"utf-8\"";
      webRequest.ContentLength = body.LongLength;

      Stream sr = webRequest.GetRequestStream();
      sr.Write(body, 0, body.Length);
      sr.Flush();
      sr.Close();

      //get response
      WebResponse webResponse = webRequest.GetResponse();
      // GetResponse throws a WebException for an error status, so upnpSuccess is reached only
      // after the router returned a success status.
      StreamReader responseRead = new StreamReader(webResponse.GetResponseStream());
      string soapResult = responseRead.ReadToEnd();

      responseRead.Close();
      Debug.Log("[UPnP] Success! Set port forwarding: " + portToForward.ToString());
      this.upnpSuccess = true;
    }
    catch (Exception ex)
    {
      UnityEngine.Debug.LogError("[UPnp.openPortFromService] EX: " + ex.ToString());
      throw;
    }

  }

  /// <summary>
  /// XmlResolver is set to null so loading does not fetch external resources the description may
  /// reference. A missing root makes findURLBase throw, and a missing device or friendlyName leads
  /// to a null dereference; getServicesFromDevice catches either and returns an empty string.
  /// </summary>
  private void _parseDescXML(string xml)
  {
    XmlDocument xd = new XmlDocument();
    xd.XmlResolver = null;
    xd.LoadXml(xml);
    XmlNode dnode = findDevicesNode(xd);
    this.findURLBase(xd);

    XmlNode friendlyNameNode = findChildByName(dnode, "friendlyName");
    this.routerName = friendlyNameNode.FirstChild.InnerText;
  }

  /// <summary>
  /// Only top-level nodes are checked, with a case-sensitive name match unlike findChildByName; it
  /// returns null when there is no root element.
  /// </summary>
  private XmlNode findDevicesNode(XmlDocument doc)
  {
    foreach(XmlNode childNode in doc.ChildNodes)
    {
      if(childNode.Name != "root") continue;
      return findChildByName(childNode, "device");
    }
    return null;
  }

  /// <summary>
  /// Throws when the document has no top-level root element, which getServicesFromDevice turns into
  /// an empty result.
  /// </summary>
  private void findURLBase(XmlDocument doc)
  {
    foreach(XmlNode childNode in doc.ChildNodes)
    {
      if(childNode.Name != "root") continue;
      XmlNode node = findChildByName(childNode, "URLBase");
      // URLBase is optional: without one the location's urlBase stays.
      if(node != null)
        this.urlBase = node.FirstChild.InnerText;
      return;
    }
    throw new Exception("Cant't find URLBase node");
  }

  /// <summary>
  /// Searches direct children only, compares names case-insensitively and returns the first match,
  /// or null when none matches.
  /// </summary>
  private static XmlNode findChildByName(XmlNode root, string name)
  {
    foreach(XmlNode childNode in root.ChildNodes)
    {
      if(childNode.Name.ToLower() == name.ToLower())
        return childNode;
    }
    return null;
  }
}
