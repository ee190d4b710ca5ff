using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Pelroria.Network;
using Pelroria.Windows.Forms;

namespace Pelroria
{
    /// <summary>Provides UDP scanning for WiFi modules.</summary>
    /// <remarks>This class makes use of threading and ASYNCHRONOUS Event notification.  Methods or
    /// GUI objects accessing the Events of this class must be designed to support ASYNCH callbacks.</remarks>
    /// <example>
    /// <para>This example shows how to use the DeviceFinder class.</para>
    /// <code>
    /// private void MyForm_Load(object sender, EventArgs e)
    /// {
    ///   _deviceFinder.DeviceFound += new DeviceFoundHandler(_deviceFinder_DeviceFound);
    ///   _deviceFinder.FindComplete += new FindCompleteHandler(_deviceFinder_FindComplete);
    ///   _deviceFinder.FindDevices();
    /// }
    /// 
    /// // DeviceFound is implemented because DeviceFinder.FindDevices() will always raise the event to 
    /// // indicate that a device was detected.  If no devices were discovered, this method will
    /// // never be called.
    /// private void _deviceFinder_DeviceFound(IWiFiSettings deviceSettings)
    /// {
    ///   // Add the device to a listbox for reference.  Each ListBoxItem object
    ///   // references the IWiFiSettings interface
    ///   kds_listDevices.Items.Add(new ListBoxItem(deviceSettings));
    /// }
    /// 
    /// // FindComplete is implemented to indicate to the user (or application) how many devices
    /// // were discovered.  FindComplete will always be called when the discovery is complete,
    /// // because it is not possible to know a priori when no more devices will be discovered.
    /// private void _deviceFinder_FindComplete(DeviceFinder sender)
    /// {
    ///   if (kds_listDevices.Items.Count == 0)
    ///   {
    ///      // No Devices were found
    ///   }   
    ///   else if (kds_listDevices.Items.Count == 1)
    ///   {
    ///      // Only one device was found
    ///   }   
    ///   else
    ///   {
    ///      // More than one device was found
    ///   }   
    /// }
    /// </code>
    /// </example>
    public class DeviceFinder 
  {
      #region DeviceFinder Members

      #region Events

      /// <summary>Occurs when a WiFi module is discovered.</summary>
      /// <remarks>Because the devices are discovered via UDP broadcast any device with an IP address in
      /// the same subnet as the network interface will be discovered.</remarks> 
      public event DeviceFoundHandler DeviceFound;

      /// <summary>Occurs when the search has been completed.</summary>
      /// <remarks>FindComplete indicates that the request for devices has completed.  The application should
      /// not interpret this notification to mean that no devices exist on the network, only that
      /// no devices were detected within the time constraints set by the system.</remarks>
      public event FindCompleteHandler FindComplete;

      #endregion

      #region Fields

      /// <summary>Synchronization object mutex.  A mutex is used to ensure appropriate access to resources.</summary>
      private Mutex   m_mtxAdapterSearch = null;

      /// <summary>A thread used for performing the discovery function.  m_finderThread is responsible
      /// for creating the deviceList and firing the <see cref="DeviceFound"/> event. 
      /// <para>m_finderThread communicates with the hardware via udp broadcast to detect all WiFi modules
      /// on the network.</para></summary>
      // ReSharper disable once NotAccessedField.Local
      private Thread m_finderThread;

      /// <summary>Held by m_finderThread for the whole search.</summary>
      private readonly object m_findLock = new object();

      /// <summary>Communications socket.</summary>
      private Socket  m_socket = null;

      /// <summary>The OEM company ID used to select the compatible devices that are reported.</summary>
      private int     m_oemid = 0;

      private IFavoritesManager _favoritesManager;

      #endregion

      #region Constructor

      /// <summary>Default constructor.</summary>
      /// <param name="oemid">The OEM company ID.  The hardware utilizes OEMID to allow proprietary designations 
      /// based on the manufacturer. </param>
      /// <param name="manager"></param>
      public DeviceFinder(int oemid, IFavoritesManager manager)
      {
          // The name makes this a system-wide named mutex, so separate processes running a search
          // also take turns on the network sockets.
          m_mtxAdapterSearch = new Mutex(false, "AdapterSearchMutex");
          m_oemid = oemid;
          _favoritesManager = manager;
      }

      #endregion

      #region Properties


      /// <summary>Accesses the AdapterList list of networks.</summary>
      /// <value>An <see cref="AdapterInfoList"/> containing <see cref="AdapterInfo"/> objects</value>
      [ Browsable( false )]
      public AdapterInfoList AdapterList  
      { 
         // Created lazily so every caller shares one list; InitNetworkInterfaceList clears and
         // refills this same instance.
         get 
         { 
            if (m_lstAdapterInfoList == null)
            {
               m_lstAdapterInfoList = new AdapterInfoList();
            }
            
            return m_lstAdapterInfoList; 
         } 
      }
      
      #endregion

      #region Methods

      /// <summary>Writes information to the diagnostic window.
      /// <seealso cref="Mediator.GetForm">Mediator GetForm</seealso>
      /// <seealso cref="Mediator.RegisterForm">Mediator RegisterForm</seealso>
      /// </summary>
      /// <param name="str">Text to write to the diagnostic window</param>
      private void WriteDiag(string str)
      {
          // Returns quietly when no diagnostics form is registered; the null-conditional call
          // below skips the write.
          FormDiagnostics diagWindow = (FormDiagnostics)Mediator.GetForm("FormDiagnostics");
          diagWindow?.WriteDiag(str + Environment.NewLine);
      }

      /// <summary>
      /// Initializes the internal NetworkInterface list
      /// </summary>
      private void InitNetworkInterfaceList()
      {
          StringBuilder description = new StringBuilder();
          
          // Clear our adapter list
          AdapterList.Clear();

          // Get network devices.
          var computerProperties = IPGlobalProperties.GetIPGlobalProperties();
          var networkInterfaces = new List<NetworkInterface>();
          networkInterfaces.AddRange(NetworkInterface.GetAllNetworkInterfaces());

          description.AppendFormat("Interface information for {0}.{1}", computerProperties.HostName, computerProperties.DomainName);
          description.AppendLine();
          description.AppendFormat("  Operating System......................... : {0}", Environment.OSVersion.ToString());
          description.AppendLine();
          description.AppendFormat("  Number of interfaces .................... : {0}", networkInterfaces.Count);
          description.AppendLine();

          try
          {
              // One host lookup is made for all adapters; adapters whose address is not in this
              // list never get an index and so are never searched.
              IPHostEntry hostinfo = Dns.GetHostEntry(computerProperties.HostName);

              foreach (NetworkInterface adapter in networkInterfaces)
              {

                  AdapterInfo ai = new AdapterInfo(adapter);
                  IPInterfaceProperties adapterProperties = adapter.GetIPProperties();

                  // Adapter name and description...
                  description.AppendLine();
                  description.AppendLine(adapter.Description);
                  // An underline of '=' as long as the description, e.g. a 12-character
                  // description gets 12 '=' characters.
                  description.AppendLine(string.Empty.PadLeft(adapter.Description.Length, '='));

                  description.AppendLine(string.Format("  Interface Name .......................... : {0}", adapter.Name));
                  description.AppendLine(string.Format("  Interface Type .......................... : {0}", adapter.NetworkInterfaceType));

                  // Physical address information...
                  var strPhysAddr = "0-0-0-0-0-0";
                  try
                  {
                      // Any failure reading the physical address is swallowed and leaves the
                      // "0-0-0-0-0-0" text in the report.
                      var bytes = adapter.GetPhysicalAddress().GetAddressBytes();
                      // Only six-byte addresses are formatted; any other length keeps the zero
                      // text.
                      if (bytes != null && bytes.GetLength(0) == 6)
                      {
                          strPhysAddr = string.Format("{0:X02}-{1:X02}-{2:X02}-{3:X02}-{4:X02}-{5:X02}", 
                              bytes[0],
                              bytes[1],
                              bytes[2],
                              bytes[3],
                              bytes[4],
                              bytes[5]);
                      }
                  }
                  catch { }

                  description.AppendLine(string.Format("  Physical Address ........................ : {0}", strPhysAddr));
                  description.AppendLine(string.Format("  Operational Status ...................... : {0}", adapter.OperationalStatus));

                  // Network Information IPv4, IPv6, etc.
                  if (adapter.OperationalStatus == OperationalStatus.Up)
                  {
                      // Loopback and tunnel interfaces are reported but never added to
                      // AdapterList, so they are never searched.
                      if (adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                      {
                          description.AppendLine();
                          description.AppendLine(string.Format("  This interface was identified as a Loopback (ignored)."));
                      }
                      else if (adapter.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                      {
                          description.AppendLine();
                          description.AppendLine(string.Format("  This interface was identified as a Tunnel (ignored)."));
                      }
                      else  // Some other interface type...
                      {
                          try
                          {
                              if (adapterProperties.UnicastAddresses.Count > 0)
                              {
                                  string strIpBuffer = "  IP Address .............................. : ";
                                  int nIpBufferLength = strIpBuffer.Length;

                                  foreach (UnicastIPAddressInformation uniCast in adapterProperties.UnicastAddresses)
                                  {
                                      description.AppendLine(string.Format(strIpBuffer + "{0}", uniCast.Address.ToString()));
                                      // After the first line the label is swapped for spaces of
                                      // equal width, so later addresses line up under the first.
                                      strIpBuffer = string.Empty.PadLeft(nIpBufferLength, ' ');
                                  }
                              }
                              else
                              {
                                  description.AppendLine(string.Format("  IP Address .............................. : No Unicast Address Detected"));
                              }
                          }
                          catch
                          {
                              description.AppendLine(string.Format("  IP Address .............................. : No Unicast Address Detected"));
                          }


                          string strVer = string.Empty;
                          if (adapter.Supports(NetworkInterfaceComponent.IPv4))
                          {
                              strVer = "IPv4";
                          }

                          if (adapter.Supports(NetworkInterfaceComponent.IPv6))
                          {
                              if (strVer.Length > 0)
                              {
                                  strVer += " ";
                              }

                              strVer += "IPv6";
                          }

                          description.AppendLine(string.Format("  IP Version .............................. : {0}", strVer));
                          description.AppendLine(string.Format("  DNS Suffix .............................. : {0}", adapterProperties.DnsSuffix));

                          if (adapter.Supports(NetworkInterfaceComponent.IPv4))
                          {
                              IPv4InterfaceProperties ip4 = adapterProperties.GetIPv4Properties();
                              description.AppendLine(string.Format("  DHCP Enabled............................. : {0}", ip4.IsDhcpEnabled));

                              if (ip4.IsDhcpEnabled)
                              {
                                  if (adapterProperties.DhcpServerAddresses.Count > 0)
                                  {
                                      string strIpBuffer = "  DHCP Servers ............................ : ";
                                      int nIpBufferLength = strIpBuffer.Length;

                                      foreach (IPAddress address in adapterProperties.DhcpServerAddresses)
                                      {
                                          description.AppendLine(string.Format(strIpBuffer + "{0}", address));
                                          strIpBuffer = string.Empty.PadLeft(nIpBufferLength, ' ');
                                      }
                                  }
                              }

                              if (adapterProperties.IsDynamicDnsEnabled)
                              {
                                  if (adapterProperties.DnsAddresses.Count > 0)
                                  {
                                      string strIpBuffer = "  DNS Servers ............................. : ";
                                      int nIpBufferLength = strIpBuffer.Length;

                                      foreach (IPAddress address in adapterProperties.DnsAddresses)
                                      {
                                          description.AppendLine(string.Format(strIpBuffer + "{0}", address));
                                          strIpBuffer = string.Empty.PadLeft(nIpBufferLength, ' ');
                                      }
                                  }
                              }

                              description.AppendLine(string.Format("  MTU...................................... : {0}", ip4.Mtu));

                              if (ip4.UsesWins)
                              {
                                  if (adapterProperties.WinsServersAddresses.Count > 0)
                                  {
                                      string strIpBuffer = "  WINS Servers ............................ : ";
                                      int nIpBufferLength = strIpBuffer.Length;

                                      foreach (IPAddress address in adapterProperties.WinsServersAddresses)
                                      {
                                          if (!address.ToString().Equals("0.0.0.0"))
                                          {
                                              description.AppendLine(string.Format(strIpBuffer + "{0}", address));
                                              strIpBuffer = string.Empty.PadLeft(nIpBufferLength, ' ');
                                          }
                                      }
                                  }
                              }
                          }

                          description.AppendLine(string.Format("  DNS Enabled ............................. : {0}", adapterProperties.IsDnsEnabled));
                          description.AppendLine(string.Format("  Dynamically Configured DNS .............. : {0}", adapterProperties.IsDynamicDnsEnabled));

                          // Receive-only and multicast details are shown only when the OS is
                          // Windows NT 5.1 or later.
                          if ((Environment.OSVersion.Platform == PlatformID.Win32NT) &&
                                      (Environment.OSVersion.Version >= new Version(5, 1)))
                          {
                              description.AppendLine(string.Format("  Receive Only ............................ : {0}", adapter.IsReceiveOnly));
                              description.AppendLine(string.Format("  Multicast ............................... : {0}", adapter.SupportsMulticast));
                          }

                          // See if we have an ip address from this adapter.  If so, we will set the
                          // index number of the adapter in the hostentry
                          if (!string.IsNullOrEmpty(ai.HardwareAddress))
                          {
                              // Index is the position of the adapter's IPv4 address in the host
                              // entry; it stays at -1 when no match is found.
                              for (int nAddr = 0; nAddr < hostinfo.AddressList.Length; nAddr++)
                              {
                                  if ((hostinfo.AddressList[nAddr].AddressFamily == AddressFamily.InterNetwork) &&
                                      hostinfo.AddressList[nAddr].Equals(ai.IPAddress))
                                  {
                                      ai.Index = nAddr;
                                      break;
                                  }
                              }

                              // Only adapters whose IPv4 address appears in the host entry are
                              // kept for searching.
                              if (ai.Index != -1)
                              {
                                  AdapterList.Add(ai);
                              }
                          }
                      }
                  }
              }

              description.AppendLine();
              description.AppendLine(string.Format("  Found {0:D} active Network Connection(s).", AdapterList.Count));
              WriteDiag(description.ToString());
          }
          catch (Exception e)
          {
              WriteDiag(description.ToString());
              string strErrMsg = "Error initializing network interfaces:" + Environment.NewLine + e.Message;
              WriteDiag(strErrMsg);
              // A failure shows a message box even though this runs on the finder thread, and the
              // adapter list keeps whatever was added before the failure.
              MessageBox.Show(strErrMsg, "Interface", MessageBoxButtons.OK, MessageBoxIcon.Error);
          }
      }

      /// <summary>
      /// Indicates that a device was located.  May not occur if no devices are detected.
      /// </summary>
      /// <param name="deviceSettings">WiFiSettings Object.</param>
      private void FireAddDevice(IWiFiSettings deviceSettings)
      {
          DeviceFound?.Invoke(deviceSettings);
      }

      /// <summary>
      /// Fires when the aysnch find process is complete.
      /// </summary>
      private void FireFindComplete ()
      {
         FindComplete?.Invoke(this);
      }


      /// <summary>
      /// Determines if device is already represented in the list.
      /// </summary>
      /// <param name="deviceSettings"></param>
      /// <param name="list"></param>
      /// <returns></returns>
      private bool InDeviceList(IWiFiSettings deviceSettings, IEnumerable<IWiFiSettings> list)
      {
          foreach (IWiFiSettings devSet in list)
          {
              // Devices count as the same when their hardware address strings are equal.
              if (deviceSettings.HardwareAddress == devSet.HardwareAddress)
                  return true;
          }
          return false;
      }

        /// <summary>
        /// Determines if device is already represented in the list and adds it if not.  
        /// Also refreshes the online status in the case it has changed.
        /// </summary>
        /// <param name="deviceSettings"></param>
        /// <param name="list"></param>
        /// <returns>True if the device was added to the list and false otherwise</returns>
        private bool AddDeviceToAllAdaptersDeviceList(IWiFiSettings deviceSettings, ref List<IWiFiSettings> list)
      {
         var added = false;
         var found = false;

         // Hardware address is the key. A later entry replaces an earlier one only when it is
         // Online and the stored one is not, so an Online answer wins over an Unreachable one
         // whichever interface answered first.
         for (var i = 0; !found && (i < list.Count); ++i)
         {
            if (deviceSettings.HardwareAddress != list[i].HardwareAddress) 
               continue;
             
             found = true;

             if (deviceSettings.OnlineStatus != OnlineStatus.Online || list[i].OnlineStatus == OnlineStatus.Online)
                 break;

             list[i] = deviceSettings;
         }

         if (!found)
         {
            list.Add(deviceSettings);
            added = true;
         }

         return added;
      }

       /// <summary>
       /// Runs the find thread.
       /// </summary>
       public void FindDevices()
       {
           // Both handlers are required because results arrive only through events on the
           // background thread.
           if ((DeviceFound == null) || (FindComplete == null))
           {
               throw new ApplicationException("The DeviceFound and FindComplete events must be assigned.");
           }

           // A background thread does not keep the process alive after the forms have closed.
           m_finderThread = new Thread(FindThread) {IsBackground = true}; // Thread the search...
           m_finderThread.Start();
       }

       /// <summary>
       /// Thread routine for FindDevices.  
       /// </summary>
       private void FindThread()
       {
           // One search at a time: a second FindDevices waits here, so the shared adapter list
           // is not cleared and refilled while this search goes through it.
           lock (m_findLock)
           {
               WriteDiag("Search Started....");
               var deviceList = new List<IWiFiSettings>();
               InitNetworkInterfaceList();

               if (AdapterList.Count > 0)
               { 
                   WriteDiag ("  Searching Network Connection(s) for adapters:");
               }

               var deviceCount = 0;
               var adapterCount = 0;
               // The cast assumes LoadFavorites returns a string array.
               var favoriteList = (string[])_favoritesManager.LoadFavorites();
               foreach (AdapterInfo nic in AdapterList)
               {
                   WriteDiag("    Searching interface " + nic.Description);

                   // Broadcast replies come first, then favourite replies are appended, so a device
                   // found both ways shows up twice in this list.
                   var localDeviceList = FindLocalDevices(nic);
                   localDeviceList.AddRange(FindFavoriteDevices(nic, favoriteList));

                   var threads = new List<Thread>();
                   var commands = new List<GetDeviceConfigurationCommand>();
                   foreach (var device in localDeviceList)
                   {
                       // Devices outside the interface subnet are not queried for configuration, but
                       // they are still kept below.
                       if (device.OnlineStatus == OnlineStatus.Unreachable)
                       {
                           continue;
                       }

                       var cmd = new GetDeviceConfigurationCommand(device, this);
                       commands.Add(cmd);

                       var t = new Thread(cmd.Execute);
                       threads.Add(t);
                       t.Start();
                   }

                   // Every configuration query for this interface has to finish before its devices are
                   // merged, so the merge reads complete settings.
                   foreach (var t in threads)
                   {
                       t.Join();
                   }

                   foreach (var deviceSettings in localDeviceList)
                   {
                       // deviceCount counts distinct hardware addresses across all interfaces,
                       // whatever their OEM ID.
                       if (AddDeviceToAllAdaptersDeviceList(deviceSettings, ref deviceList))
                       {
                           deviceCount++;
                       }
                   }
               }

              foreach (var devSet in deviceList)
              {
                 // Unreachable devices are reported even when the OEM ID differs, because their
                 // configuration was never read.
                 if (devSet.OnlineStatus == OnlineStatus.Unreachable || devSet.OEMID == m_oemid)
                 {
                    adapterCount++;
                    FireAddDevice(devSet);
                 }
              }

              WriteDiag (string.Format("  Found: {0} compatible device(s), {1} adapter(s).", deviceCount, adapterCount));
              WriteDiag("Search Finished.");
              WriteDiag(string.Empty.PadLeft(80, '=') + Environment.NewLine);

              FireFindComplete();
           }
       }

       /// <summary>
       /// Traces the bytes.
       /// </summary>
       /// <param name="data">The data.</param>
       /// <param name="strHeader">The string header.</param>
       public void TraceBytes(byte[] data, string strHeader)
       {
           WriteDiag(strHeader + BitConverter.ToString(data).Replace("-", " "));
       }
       #region Discovery

       /// <summary>
       /// Finds devices on the local network using the supplied NIC
       /// </summary>
       /// <param name="nic"></param>
       /// <returns>List of IWiFiSettings for the devices found.</returns>
       private List<IWiFiSettings> FindLocalDevices(AdapterInfo nic)
       {
           var devices = new List<IWiFiSettings>();

           // Wait for access to the network card.
           if (!m_mtxAdapterSearch.WaitOne(10000, false))
           {
              MessageBox.Show("Network interface is hung.", "Hung", MessageBoxButtons.OK, MessageBoxIcon.Warning);
              return devices;
           }

           try
           {
              var broadcastPort = 30718;
              // See: http://www.lantronix.com/device-networking/utilities-tools/discovery-protocol.html
              var packet = new byte[] { 0x00, 0x00, 0x00, 0xF6 };


              try    // Create Socket
              {
                  // Broadcast is turned on because the request goes to 255.255.255.255.
                  m_socket = CreateUdpSocket(nic.IPAddress, 0, true);
              }
              catch (Exception)
              {
                  // Could not create a socket: do nothing
              }

              // CreateUdpSocket returns null on failure rather than throwing, except when the
              // address is null.
              if (m_socket == null)
              {
                 WriteDiag("      Unable to create socket for " + nic.Description);
                 return devices;
              }

              // Transmit the request ...                                       
              EndPoint remoteEndPoint = new IPEndPoint(IPAddress.Broadcast, broadcastPort);

              try
              {
                 m_socket.SendTo(packet, remoteEndPoint);
                 TraceBytes(packet, "(" + ((IPEndPoint) remoteEndPoint).Address + ") Tx: ");
              }
              catch (Exception e)
              {
                 WriteDiag("      Unable to send message to remote endpoint " + remoteEndPoint);
                 WriteDiag("      Exception: " + e.Message);
              }

              // Listen for responses
              while(true)
              {
                  try
                  {
                      // A problem with variable interval polling is the the polling interval lasts for a
                      // minimum of the system time slice which is about 10ms.  The question then becomes
                      // at what point do you declare the search complete.  The larger the initial interval,
                      // the longer it takes to determine that there aren't any devices present.  Setting
                      // a shorter interval reduces the chance that a device might be found.

                      // 2.0 seconds
                      const int minimumPolling = 2000000;
                      // Poll takes microseconds, so 2,000,000 is 2 seconds. The loop ends only
                      // after 2 seconds with no reply, so each new reply extends the search.
                      if (m_socket.Poll(minimumPolling, SelectMode.SelectRead))
                      {
                          var buffer = new byte[8192];
                          EndPoint endPoint = new IPEndPoint(IPAddress.Any, 0);
                          var bytesReceived = m_socket.ReceiveFrom(buffer, ref endPoint);

                          if (bytesReceived > 0)
                          {
                              var response = new byte[bytesReceived];
                              for (var i = 0; i < bytesReceived; i++)
                              {
                                  response[i] = buffer[i];
                              }

                              TraceBytes(response,
                                  $"({((IPEndPoint)endPoint).Address}) Rx ({bytesReceived:D4}): ");
                          }

                          // Replies are told apart only by length: 48 bytes with the 0x00 0xF7
                          // header is one kind, and 30 or 62 bytes is the other.
                          switch (bytesReceived)
                          {
                              case 48:       // TI Response w BT
                                  if (buffer[0] == 0 && buffer[1] == 0xF7)
                                  {
                                      var tiSettings = new TICC3200Settings();
                                      tiSettings.Parse(((IPEndPoint) endPoint).Address, buffer);
                                      tiSettings.AdapterInfo = nic;

                                      // A device outside the interface subnet is still listed but
                                      // marked Unreachable, so no configuration is read from it.
                                      if (!IsAddressWithinSubnet(nic, tiSettings.IPAddress))
                                      {
                                          tiSettings.OnlineStatus = OnlineStatus.Unreachable;
                                      }

                                      // The same device answering twice is listed once.
                                      if (InDeviceList(tiSettings, devices)) break;

                                      devices.Add(tiSettings);
                                      WriteDiag(
                                          $"      Valid Response From {endPoint} {tiSettings.HardwareAddress}");
                                  }
                                  else
                                  {
                                      WriteDiag($"      INVALID TI Response From {endPoint}");
                                  }

                                  break;
                              case 30:
                              case 62:       // Lantronix Response
                                  var settings = new LantronixSettings();
                                  settings.Parse(((IPEndPoint) endPoint).Address, buffer);
                                  settings.AdapterInfo = nic;

                                  if (!IsAddressWithinSubnet(nic, settings.IPAddress))
                                  {
                                      settings.OnlineStatus = OnlineStatus.Unreachable;
                                  }

                                  if (InDeviceList(settings, devices)) break;

                                  devices.Add(settings);
                                  WriteDiag(
                                      $"      Valid Response From {endPoint} {settings.HardwareAddress}");
                                  break;
                              default:
                                  WriteDiag($"      Invalid Response From {endPoint}");
                                  break;
                          }
                      }
                      else
                      {
                          break;
                      }
                  }
                  catch (SocketException s)
                  {
                      // Receive errors are logged and the loop polls again, so a repeated error
                      // keeps the loop going until a poll times out.
                      WriteDiag($"  In Search Loop: Exception {s.Message}");
                  }
                  catch (Exception e)
                  {
                      WriteDiag($"  In Search Loop: Exception {e.Message}");
                  }
              }
            }
           catch (SocketException s)
           {
               WriteDiag($"  Socket Exception {s.Message}");
           }
           catch (Exception e)
           {
               WriteDiag($"  Exception: {e.Message}");
           }
           finally
           {
               // The finally block runs even for the early return on a socket failure, so the
               // mutex is always released once it has been taken.
               ReleaseSocket(m_socket);
               m_mtxAdapterSearch.ReleaseMutex();
           }

            return devices;
          }

       /// <summary>
       /// Finds devices using the supplied NIC and favorites list
       /// </summary>
       /// <param name="nic"></param>
       /// <param name="favoriteList"></param>
       /// <returns>List of IWiFiSettings for the devices found.</returns>
       private List<IWiFiSettings> FindFavoriteDevices(AdapterInfo nic, string[] favoriteList)
       {
            var devices = new List<IWiFiSettings>();

            // No favourites means no socket is opened and the mutex is not taken.
            if (favoriteList == null)
            {
                return devices;
            }

            if (favoriteList.Length == 0)
            {
                return devices;
            }

           // Wait for access to the network card.
           if (!m_mtxAdapterSearch.WaitOne(10000, false))
           {
              MessageBox.Show("Network interface is hung.", "Hung", MessageBoxButtons.OK, MessageBoxIcon.Warning);
              return devices;
           }

           try
           {
              var broadcastPort = 30718;
              var packet = new byte[] { 0x00, 0x00, 0x00, 0xF6 };


              try    // Create Socket
              {
                  // Each favourite is sent a unicast request, so broadcast is not enabled.
                  m_socket = CreateUdpSocket(nic.IPAddress, 0, false);
              }
              catch (Exception)
              {
                  // Could not create a socket: do nothing
              }

              if (m_socket == null)
              {
                 WriteDiag("      Unable to create socket for " + nic.IPAddress);
                 return devices;
              }

              foreach (var favorite in favoriteList)
              {
                  // Transmit the request ...                                       
                  EndPoint remoteEndPoint = new IPEndPoint(IPAddress.Parse(favorite), broadcastPort);

                  try
                  {
                      m_socket.SendTo(packet, remoteEndPoint);
                      TraceBytes(packet, "(" + ((IPEndPoint)remoteEndPoint).Address + ") Tx: ");
                  }
                  catch (Exception e)
                  {
                      WriteDiag("      Unable to send message to remote endpoint " + remoteEndPoint);
                      WriteDiag("      Exception: " + e.Message);
                  }

                  // Listen for responses
                  while (true)
                  {
                      try
                      {
                          // A problem with variable interval polling is the the polling interval lasts for a
                          // minimum of the system time slice which is about 10ms.  The question then becomes
                          // at what point do you declare the search complete.  The larger the initial interval,
                          // the longer it takes to determine that there aren't any devices present.  Setting
                          // a shorter interval reduces the chance that a device might be found.

                          // 2.0 seconds
                          const int minimumPolling = 2000000;
                          // Each favourite gets its own 2-second quiet window, so the time spent
                          // grows with the number of favourites.
                          if (m_socket.Poll(minimumPolling, SelectMode.SelectRead))
                          {
                              var buffer = new byte[8192];
                              EndPoint endPoint = new IPEndPoint(IPAddress.Any, 0);
                              var bytesReceived = m_socket.ReceiveFrom(buffer, ref endPoint);

                              if (bytesReceived > 0)
                              {
                                  var response = new byte[bytesReceived];
                                  for (var i = 0; i < bytesReceived; i++)
                                  {
                                      response[i] = buffer[i];
                                  }

                                  TraceBytes(response,
                                      $"({((IPEndPoint)endPoint).Address}) Rx ({bytesReceived:D4}): ");
                              }

                              switch (bytesReceived)
                              {
                                  case 48:       // TI Response w BT
                                      if (buffer[0] == 0 && buffer[1] == 0xF7)
                                      {
                                          var tiSettings = new TICC3200Settings();
                                          tiSettings.Parse(((IPEndPoint) endPoint).Address, buffer);
                                          tiSettings.AdapterInfo = nic;

                                          // Unlike the broadcast path, favourite replies skip the
                                          // subnet check and keep their parsed status.
                                          if (InDeviceList(tiSettings, devices)) break;

                                          devices.Add(tiSettings);
                                          WriteDiag(
                                              $"      Valid Response From {endPoint} {tiSettings.HardwareAddress}");
                                      }
                                      else
                                      {
                                          WriteDiag($"      INVALID TI Response From {endPoint}");
                                      }

                                      break;
                                  case 30:
                                  case 62:       // Lantronix Response
                                      var settings = new LantronixSettings();
                                      settings.Parse(((IPEndPoint) endPoint).Address, buffer);
                                      settings.AdapterInfo = nic;

                                      if (InDeviceList(settings, devices)) break;

                                      devices.Add(settings);
                                      WriteDiag(
                                          $"      Valid Response From {endPoint} {settings.HardwareAddress}");
                                      break;
                                  default:
                                      WriteDiag($"      Invalid Response From {endPoint}");
                                      break;
                              }
                          }
                          else
                          {
                              break;
                          }
                      }
                      catch (SocketException s)
                      {
                          WriteDiag($"  In Search Loop: Exception {s.Message}");
                      }
                      catch (Exception e)
                      {
                          WriteDiag($"  In Search Loop: Exception {e.Message}");
                      }
                  }
              }
            }
           catch (SocketException s)
           {
               WriteDiag($"  Socket Exception {s.Message}");
           }
           catch (Exception e)
           {
               WriteDiag($"  Exception: {e.Message}");
           }
           finally
           {
               ReleaseSocket(m_socket);
               m_mtxAdapterSearch.ReleaseMutex();
           }

            return devices;
          }

       private bool IsAddressWithinSubnet(AdapterInfo nic, IPAddress addr)
       {

            // MaskedAddress names its parameters (addr, mask), so the subnet goes in first; AND is
            // symmetric, so the order does not change the result.
            IPAddress maskA = MaskedAddress(nic.Subnet, nic.IPAddress);
            IPAddress maskB = MaskedAddress(nic.Subnet, addr);

            return maskA.Equals(maskB);
        }

       private IPAddress MaskedAddress(IPAddress addr, IPAddress mask)
       {
            byte[] addrByte = addr.GetAddressBytes();
            System.Collections.BitArray addrBit = new System.Collections.BitArray(addrByte);

            System.Collections.BitArray maskBit = new System.Collections.BitArray(mask.GetAddressBytes());

            // Masking is done only when both addresses are the same size; otherwise the address is
            // returned unmasked.
            if (addrBit.Length == maskBit.Length)
               addrBit.And(maskBit).CopyTo(addrByte, 0);
            
            // Fix IPAddress on BigEndian
            if(addrByte.Length==4)
               return new IPAddress(BitConverter.ToUInt32(addrByte,0));
            
            return new IPAddress(addrByte);
        }

      /// <summary>
      /// Creates a Udp socket.
      /// </summary>
      /// <param name="bBroadcast">Indicates whether to support or not support broadcasting.  
      /// WiFi Module discovery requires the CreateUdpSocket to broadcast.
      /// Normal communications do not include broadcasting.</param>
      internal Socket CreateUdpSocket(IPAddress nicAddress, int nLocalPort, bool bBroadcast)
      {
         if (nicAddress == null)
         {
            throw new Exception("No network interface is available.  At least one network card is required.");
         }

         Socket socket = null;
         
         try
         {
             socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
           
             // Port 0 lets the OS pick a free local port on the given interface address.
             EndPoint localEndPoint = new IPEndPoint(nicAddress, nLocalPort);   // 0 =Bind to any port number

             socket.Bind(localEndPoint);

             if (bBroadcast)
             {
                 // Broadcast is set twice, once by option and once by property; both have the same
                 // effect.
                 socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);
                 socket.EnableBroadcast = true;
             }
         }
         catch 
         {
             socket?.Close();
             socket = null;
         }

          return socket;
      }

      /// <summary>
      /// Creates a Tcp socket.
      /// </summary>
      internal Socket CreateTcpSocket(IPAddress ipAddress, int nLocalPort)
      {
         if (ipAddress == null)
         {
             throw new ArgumentNullException("ipAddress can not be null.");
         }

         Socket socket = null;
         
         try
         {
             // Create a TCP/IP-based socket.

            socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            // Connect to the remote endpoint.
            socket.Connect(ipAddress, nLocalPort);

         }
         catch 
         {
             socket?.Close();
             socket = null;
         }

          return socket;
      }


       /// <summary>
       /// Releases the socket.
       /// </summary>
       /// <param name="socket">The socket.</param>
       internal void ReleaseSocket(Socket socket)
       {
           if (socket == null) return;

           // Shutdown on a socket that never connected can throw; this runs inside the finally
           // blocks of the finders.
           socket.Shutdown(SocketShutdown.Both);

           socket.Close();
       }

      #endregion

      #endregion

      /// <summary>
      /// m_lstAdapterInfoList contains a list of network interfaces that have been installed.
      /// </summary>
      private AdapterInfoList m_lstAdapterInfoList;

        #endregion
    }
}
