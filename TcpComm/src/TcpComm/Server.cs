using System;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading;
using static Utilities;
using TcpComm.Utilities;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;

namespace TcpComm {

  /// <summary>
  /// Listens on one address and port. Every accepted client is handled on its own thread by
  /// DetermineConnectionRoll: a "cmd" roll opens a Session, and a "data" roll attaches an extra
  /// stream to an existing Session.
  /// </summary>
  public class Server {
    public delegate void CallbackPrototype(string tag, byte[] buffer, int numBytesContained, string sessionId);
    /// <summary>
    /// Start polls this value while the listener thread sets up: Running means success, and Err or
    /// Stopped means failure.
    /// </summary>
    private enum ServerState { Err = -1, Stopped = 0, Running = 1, ShuttingDown = 2, Idle = 3 }
    private CallbackPrototype callback;
    private IPAddress ipAddress;
    private string psk;
    private TcpListener listener;
    private int Port;
    private IPAddress localAddress;
    List<IPAddress> localAddresses;
    private bool useEncryption;
    private EventLogger log;
    private Utilities.EncryptionTools.AesEncryptor encryptor;
    private ServerState serverState = ServerState.Idle;
    private List<string> errorMessages = new List<string>();
    private object determineConnectionRollLock = new object();
    private SessionCollection collection = new SessionCollection();
    private bool acceptingConnections = false;
    private int maxClients = 0;
    private object maxClientsLock = new object();
    /// <summary>
    /// Only the keys are used. Each one is a substring matched against incoming session ids.
    /// </summary>
    private ConcurrentDictionary<string, Boolean> specialSessionDirections = new ConcurrentDictionary<string, bool>();
    private List<IPAddress> whitelistedIpAddresses = new List<IPAddress>();
    private object whitelistLock = new object();
    private bool enableLogging = false;

    public void EnableLogging(string applicationName) {
      log        = new EventLogger(applicationName);
      enableLogging = true;
    }

    /// <summary>
    /// Matching is by substring, e.g. the key "ADMIN" admits the session "site4-ADMIN-01". With no
    /// keys it always returns false.
    /// </summary>
    private Boolean DoesThisSessionHaveAnAlwaysAllow(string thisSessionId) {
      if (enableLogging) {
        log.Information("specialSessionDirections.Keys.Count = " + specialSessionDirections.Keys.Count);
      }
      if (specialSessionDirections.Keys.Count.Equals(0)) {
        return false;
      } else {
        foreach (String sessionKey in specialSessionDirections.Keys) {
          if (thisSessionId.Contains(sessionKey)) {
            return true;
          }
        }
        return false;
      }
    }

    /// <summary>
    /// Tells the socket server to always accept incoming connections 
    /// that pass the max clients test if one of the strings in the
    /// ifTheirIdsContainThisText array appears in the session id they attach on connection
    /// </summary>
    public void AlwaysAllowSessionsToConnect(String[] ifTheirIdsContainThisText) {
      // Null or empty input is ignored. Keys that are already present are left as they are.
      if (ifTheirIdsContainThisText == null) {
        return;
      } else {
        if (ifTheirIdsContainThisText.Length == 0) {
          return;
        }
        foreach (String sessionId in ifTheirIdsContainThisText) {
          if (specialSessionDirections.TryAdd(sessionId, true)){
            continue;
          }
        }
      }
    }

    /// <summary>
    /// Zero means no limit, because MaxSessionsReached treats any value below 1 as unlimited.
    /// Negative values are refused and leave the limit unchanged.
    /// </summary>
    public Boolean SetMaximumConnectedClients(int _maxClients) {
      if (_maxClients < 0) {
        return false;
      } else {
        lock(maxClientsLock) {
          maxClients = _maxClients;
        }
        return true;
      }
    }



    public ICollection<String> GetConnectedSessionIDs() {
      if (collection != null) {
        return collection.GetConnectedSessionIds();
      }
      return null;
    }

    public void GetConnectedSessions(ref ICollection<Session> sessions) {
      sessions=collection.GetConnectedSessions();
    } 

    /// <summary>
    /// Linear search over the connected sessions. On a miss, ses is left as it was passed in.
    /// </summary>
    public Boolean GetSession(ref Session ses,string sessionId) {
      ICollection<Session> list=collection.GetConnectedSessions();
      foreach (Session cs in list) if (cs.SessionId.Equals(sessionId)) { ses=cs; return true; }
      return false;
    }

    /// <summary>
    /// Encryption with an empty key throws. Without encryption, a built-in key is used so that the
    /// encryptor always exists. A null key throws from Equals, because the non-short-circuit &amp;
    /// evaluates both sides.
    /// </summary>
    public Server(CallbackPrototype _callback, bool _useEncryption = false, string preSharedEncryptionKey="") {
      callback          = _callback;
      useEncryption = _useEncryption;
      if (_useEncryption & preSharedEncryptionKey.Equals("")) throw new ArgumentException("Encryption needs a pre-shared key.", "preSharedEncryptionKey");
        psk               = preSharedEncryptionKey.Equals("") ? "1234567891011121314151617" : preSharedEncryptionKey;
        encryptor         = new Utilities.EncryptionTools.AesEncryptor(psk,"Kosher","SHA1",1,"OFRna73m*aze01xY",256);
    }

    public Boolean Start(ushort prt) {
      IPAddress ipAddr = null;
      string errorMessage="";
      return Start(prt,ipAddr,ref errorMessage);
    }

    public Boolean Start(ushort prt,ref String errMsg) {
      return Start(prt,null,ref errMsg);
    }

    public Boolean Start(ushort prt,IPAddress ipaddress) {
      string errorMessage="";
      return Start(prt,ipaddress,ref errorMessage);
    }

    public Boolean Start(ushort prt,IPAddress ip,ref String errorMessage) {
      if (serverState == ServerState.Running) { errorMessage="The server is already running."; return false; }
      // Resets the state from any earlier run. Without this, a state still Stopped after Close
      // would make the wait loop below fail at once.
      serverState = ServerState.Idle;

      Thread listenThread = new Thread(new ThreadStart(theListener));
   
      // Fills the local address list that VerifyConnectionAgainstWhitelist always admits. This
      // happens even when an explicit address is given.
      GetLocalIpAddress(ref localAddresses);

      try {
        Port          = prt;
        ipAddress     = ip;

        if (ipAddress==null) {
          if (!GetLocalIpAddress(ref localAddress)) {
            errorMessage = "This machine does not appear to have an ip address to listen on.";
            return false;
          } else {
            ipAddress=localAddress;
          }
        }

        listenThread.Name = "Server Listener Thread";
        listenThread.Start();
      } catch (Exception ex) { errorMessage= ex.Message; return false; }
      // Busy-waits, 1 ms per poll, for theListener to report. On failure, the first recorded error
      // is returned.
      while (serverState != ServerState.Running) {
        Thread.Sleep(1);
        if ((serverState==ServerState.Err) | (serverState==ServerState.Stopped)) {
          if (errorMessages.Count > 0) errorMessage = errorMessages[0];
          return false;
        }
      }

      return true;
    }

    public Boolean SendText(string txt,string sessionId,ref String errMsg) {
      if (txt.Equals("")) { errMsg = "You can not send an empty string."; return false; }
      Session s = null;
      if (!collection.GetSession(sessionId,ref s)) { errMsg = "No session with that Id found in the session collection."; return false; }
      return s.SendText(txt,ref errMsg);
    }

    public Boolean SendText(string txt,string sessionId,string streamId,ref String errMsg) {
      if (txt.Equals("")) { errMsg = "You can not send an empty string."; return false; }
      Session s = null;
      if (!collection.GetSession(sessionId,ref s)) { errMsg = "No session with that Id found in the session collection."; return false; }
      return s.SendText(txt,streamId,ref errMsg);
    }

    public Boolean SendArray(byte[] buffer, string sessionId, string streamId, ref String errMsg) {
      return SendArray(buffer, buffer.Length, sessionId, streamId, ref errMsg);
    }
    
    public Boolean SendArray(byte[] buffer, int numBytesToSend, string sessionId, string streamId, ref String errMsg) {
      Session s = null;
      if (!collection.GetSession(sessionId, ref s)) { errMsg = "No session with that Id found in the session collection."; return false; }
      return s.SendArray(buffer, numBytesToSend, streamId, ref errMsg);
    }

    /// <summary>
    /// Sets Running only after the socket is bound and the first accept is posted. Any setup
    /// exception records its message and sets Err for Start to see.
    /// </summary>
    private void theListener() {
      try {
        acceptingConnections = true;
        SystemNotification("Server Started.");

        listener = new TcpListener(ipAddress,Port);
        listener.Start();

        StartAccept();
         
      } catch (Exception setuperror) { errorMessages.Add(setuperror.Message); serverState=ServerState.Err; return; }
      serverState=ServerState.Running;
    }

    /// <summary>
    /// Delivered on a fresh thread so that the callback cannot block the caller. The order of
    /// separate notifications is therefore not guaranteed.
    /// </summary>
    private void SystemNotification(string msg) {
      Thread notesThred =new Thread(new ParameterizedThreadStart(Notify));
      notesThred.Start(msg);
    }

   private void Notify(object o) {
      callback.Invoke((string)o, null, 0, "SystemNotification");
    }

    private Boolean StartAccept() {
      try {
        listener.BeginAcceptTcpClient(new AsyncCallback(HandleAsyncConnection),listener);
        return true;
      } catch (Exception newAccepterror) { errorMessages.Add("In StartAccept(): "+newAccepterror.Message); return false; }
    }

    /// <summary>
    /// Posts the next accept before handling this one so that clients are accepted while this one
    /// is processed. Once the listener is stopped, StartAccept fails and the accept chain ends.
    /// </summary>
    private void HandleAsyncConnection(IAsyncResult res) {
      if (!StartAccept()) return;
      if (!acceptingConnections) return;
      try {
        // During shutdown, a client accepted late is closed at once instead of being handed to a
        // thread.
        if (((serverState != ServerState.ShuttingDown) & (serverState != ServerState.Stopped))) {
          Thread cnT = new Thread(new ParameterizedThreadStart(DetermineConnectionRoll));
          cnT.Start(listener.EndAcceptTcpClient(res));
        } else {
          listener.EndAcceptTcpClient(res).Close();
        }
      } catch (Exception newTcpAccepterror) { errorMessages.Add("In HandleAsyncConnection(): " + newTcpAccepterror.Message); }
    }

    /// <summary>
    /// Stops accepting and snapshots the sessions before clearing the collection. The sessions are
    /// then closed on another thread, so Close returns without waiting for them.
    /// </summary>
    public void Close(Boolean Silently=false) {
      acceptingConnections=false;
      serverState = ServerState.ShuttingDown;
      listener.Stop();

      ICollection<Session> sesList = collection.GetConnectedSessions();
      collection.Clear();
      Thread cThr = new Thread(new ParameterizedThreadStart(CloseSessions));
      cThr.Start(sesList);
      serverState = ServerState.Stopped;
      SystemNotification("Server Stopped.");
    }

    private void CloseSessions(Object o) {
      ICollection<Session> Sessions = (ICollection<Session>)o;
      if (Sessions.Count > 0) foreach (Session s in Sessions) { 
        s.Close(true,true); }
    }

    private void SessionCallbacks(string msg, byte[] buffer, int numBytesContained, string sessionId) {
      callback(msg,buffer,numBytesContained,sessionId);
    }

    /// <summary>
    /// Sends an initial message to the remote connection object. This functionality is mainly used for handshaking
    /// and rejection messages, in the case they won't be started
    /// </summary>
    private Boolean SendConnectingMessage(string message,ref NetworkStream stream,ref TcpClient client,ref Byte[] buffer, Boolean closeAfter=true, Boolean encrypt=false, string _psk="") {
      if (encrypt) {
        buffer = CreateCmdPacket(message, true, encryptor, _psk);
      }else{
        buffer = CreateCmdPacket(message, false, null, "");
      }
      try {
          stream.Write(buffer,0,buffer.Length);
          if (!closeAfter) return true;
          Thread.Sleep(100);
          stream.Close(); client.Close();
      } catch (Exception) { return false; } return true;
    }

    public Boolean CloseSession(String theSessionId,ref String errMsg) {
      Session s = null;
      if (!collection.GetSession(theSessionId,ref s)) { errMsg = "The session " + theSessionId + " could not be found in the session collection."; return false; }
      s.Close();
      return true;
    }

    /// <summary>
    /// Counts connected sessions against the limit. With excludeAlwaysAllowedSessions, each
    /// connected id containing an always-allow key raises the limit by one, so those sessions do
    /// not use up places. E.g. a limit of 5 with 6 connected, 2 of them always-allowed, gives a
    /// limit of 7; 6 &gt;= 7 is false, so a new session is admitted.
    /// </summary>
    private Boolean MaxSessionsReached(Boolean excludeAlwaysAllowedSessions=false) {
      int maxClCount = 0;
      lock(maxClientsLock) {
        maxClCount = maxClients;
      }
      if (maxClCount < 1) return false;
      ICollection<String> sesIds = collection.GetConnectedSessionIds();
      if (((sesIds == null) || (sesIds.Count == 0))) return false;
      if (excludeAlwaysAllowedSessions) {
        foreach (String theSessionId in sesIds) {
          foreach(String specialKey in specialSessionDirections.Keys) {
            if (theSessionId.Contains(specialKey)) {
              maxClCount++;
              break;
            }

          }
        }
      }
      return sesIds.Count >= maxClCount;
    }

    public void AddWhitelistIpAddress(IPAddress address) {
      lock(whitelistLock) { if (!whitelistedIpAddresses.Contains(address)) {  whitelistedIpAddresses.Add(address); } }
    } 

    public Boolean AddWhitelistIpAddress(String addr, ref String errMsg) {
      IPAddress IP;
      try {
        IP = System.Net.IPAddress.Parse(addr);
      }  catch (Exception e) { errMsg=e.Message; return false; }
      lock(whitelistLock) {
        if (!whitelistedIpAddresses.Contains(IP)) {
          whitelistedIpAddresses.Add(IP);
        }
      }
      return true;
    }

    public void AddWhitelistedAddresses(List<IPAddress> addresses) {
      lock(whitelistLock) {
        foreach(IPAddress ip in addresses) {
          if (!whitelistedIpAddresses.Contains(ip)) {
            whitelistedIpAddresses.Add(ip);
          }
        }
      }
    }

    public Boolean RemoveWhitelistAddress(IPAddress address) {
      lock(whitelistLock) {
        if (whitelistedIpAddresses.Contains(address)) {
          whitelistedIpAddresses.Remove(address);
          return true;
        }
      }
      return false;
    }

    public Boolean RemoveWhitelistAddress(String addr,ref String errMsg) {
      IPAddress IP;
      try {
        IP = System.Net.IPAddress.Parse(addr);
      } catch (Exception e) { errMsg = e.Message; return false; }
      lock (whitelistLock) {
        if (whitelistedIpAddresses.Contains(IP)) {
          whitelistedIpAddresses.Remove(IP);
          return true;
        }
      }
      errMsg = "Address not found in whitelist";
      return false;
    }

    public void RemoveWhitelistedAddresses(List<IPAddress> addresses) {
      lock(whitelistLock) {
        foreach (IPAddress ip in addresses) {
          if (whitelistedIpAddresses.Contains(ip)) { whitelistedIpAddresses.Remove(ip); }
        }
      }
    }

    public void ClearWhitelist() {
      lock(whitelistLock) {
        whitelistedIpAddresses.Clear();
      }
    }

    private Boolean VerifyConnectionAgainstWhitelist(TcpClient client) {
      if (whitelistedIpAddresses.Count == 0) return true;                   //No whitelist, no IP restrictions
      String addrStr = "";
      addrStr = client.Client.RemoteEndPoint.ToString();
      if (addrStr.Contains(":")) addrStr = addrStr.Substring(0, addrStr.LastIndexOf(':')).Trim('[', ']');
      IPAddress remoteIP;
      try {
        remoteIP = IPAddress.Parse(addrStr);      
      } catch (Exception) { if (enableLogging) {log.Error("Could not convert " + addrStr + " into an IPAddress object. Connection Refused.");} return false; }
      // Addresses of this machine pass even when they are not on the whitelist.
      foreach (IPAddress lAddr in localAddresses) if (remoteIP.Equals(lAddr)) return true;      //Connections from a local address are always allowed
      // Copied under the lock so that the comparison below does not hold whitelistLock.
      List<IPAddress> tempList = new List<IPAddress>();
      lock(whitelistLock) {
        tempList.AddRange(whitelistedIpAddresses);
      }
      foreach (IPAddress addr in tempList) if (addr.Equals(remoteIP)) return true;
      if (enableLogging) {log.Error("Connection from " + addrStr + " refused (IP not whitelisted).");}
      return false;
    }

    /// <summary>
    /// Sessions whose command stream cannot report a remote address are left out of the result.
    /// </summary>
    public Dictionary<string, IPAddress> GetCurrentSessionIPAddresses() {
      Dictionary<string, IPAddress> sessions = new Dictionary<string, IPAddress>();
      ICollection<Session> sessionList = collection.GetConnectedSessions();
      IPAddress ip = null;
      string errMsg = "";
      foreach (Session sess in sessionList) {
        if (sess.cmdStream.GetRemoteIPAddress(ref ip,ref errMsg)) {
          sessions.Add(sess.SessionId, ip); 
        }
      }
      return sessions;
    }

    /// <summary>
    /// Handshake for one new socket. The first command is read unencrypted (GetCmd with 6). Its
    /// roll attribute decides between opening a session ("cmd") and attaching a data stream
    /// ("data"). Any other reply, or an empty one, drops the socket.
    /// </summary>
    private void DetermineConnectionRoll(Object o) {
      try {
        if (!VerifyConnectionAgainstWhitelist((TcpClient)o)) { ((TcpClient)o).Close(); return; }      //Remote client isn't allowed to connect, dropping request
        TcpClient client        = (TcpClient)o;
        Tools.XmlObject xmlData = null;
        NetworkStream  stream   = client.GetStream();

        string roll             = "";
        string Sesid            = "";
        string Strid            = "";
        byte[] sndBuffer        = null;                //Buffer of data we are sending to the remote object
        string theCmd           = "";                  //Payload of data we are sending to the remote object
        string errMsg           = "";
        Boolean forceEncryptionUse = false;
        string remoteString     = "";
        remoteString            = client.Client.RemoteEndPoint.ToString();

        if (remoteString.Contains(":")) remoteString = remoteString.Substring(0, remoteString.LastIndexOf(':')).Trim('[', ']');
        
        GetCmd(client, ref theCmd, 6, false, "", ref encryptor, ref errMsg);   //Get the initial connection string from the remote object

        if (!theCmd.Equals("")) {
          xmlData = CmdToXmlObject(theCmd);
          // A missing forceencryption attribute means false. A value that does not parse also
          // leaves it false.
          if (xmlData.GetAttribute("", "forceencryption").Trim().Equals("")) { xmlData.EditAttribute("", "forceencryption", "false"); }
          roll = xmlData.GetAttribute("", "roll");
          Sesid = xmlData.GetAttribute("", "Sesid");
          Strid = xmlData.GetAttribute("", "Strid");
          try {
            forceEncryptionUse = Boolean.Parse(xmlData.GetAttribute("", "forceencryption").ToLower());
          } catch (Exception) { }

          if (roll.ToLower().Equals("cmd")) {
            if (Sesid.Equals("")) {
              stream.Close(); client.Close(); return;
            } //End If Sesid.Equals("")

            // When the limit is reached, always-allowed sessions are first excluded from the
            // count. After that, only an id that itself matches an always-allow key gets in.
            if (MaxSessionsReached(true)) {
              //Check if we can let this session in despite the max client count
              Boolean admitSesion = DoesThisSessionHaveAnAlwaysAllow(Sesid);
              if (admitSesion == false) {
                if (enableLogging) {
                  log.Error("Connection from " + Sesid + " has been rejected. This server has reached it's maximum permitted number of sessions");
                }
                SendConnectingMessage("<cmd>dologin=false</cmd>",ref stream,ref client,ref sndBuffer,false,false,"");
                stream.Close(); client.Close();
                return; 
              }//End If admitSesion==false
            }//End If MaxSessionsReached)  

            //Create new session with the TcpClient and add it to the session collection
            Session sess = new Session(ref client, Sesid, "SESSION_CMD_STREAM", ref collection, new CallbackPrototype(this.SessionCallbacks),useEncryption,psk);
            // encmode=psk tells the remote end that an encrypted test message follows and must be
            // answered with encryption=ok.
            theCmd = useEncryption ? "<cmd>dologin=true;encmode=psk</cmd>" : "<cmd>dologin=true</cmd>";
            if (!SendConnectingMessage(theCmd, ref stream, ref client, ref sndBuffer,false)) { return; } //Send the session our connection message if we failed, abandon this connection
            if (useEncryption) {
              theCmd = "<cmd>encryption=test</cmd>";
              if (!SendConnectingMessage(theCmd, ref stream, ref client, ref sndBuffer, false,true,psk)) {
                if (enableLogging) {
                  log.Error("We've lost connection to session: " + Sesid + " (" + remoteString + ") during connection.");
                }
                return;
              }
              GetCmd(client,ref theCmd,3,true,psk,ref encryptor,ref errMsg);
              xmlData = CmdToXmlObject(theCmd);
              // A wrong or missing answer to the test means the remote end is not using the same
              // key, so the connection is closed without adding the session.
              if (!xmlData.GetAttribute("","encryption").Equals("ok")) {               //Unsuccessful encryption attempt: drop the connection
                if (enableLogging) {
                  log.Information("Connection from " + remoteString  + " was rejected because it was attempting to connect with an incorrect psk.");
                }
                SystemMessage(Sesid+" connection failed: encryption failure.");
                stream.Close(); client.Close();
                return;
              } 
              
            }//End If UseEmcryption

            // Duplicate session ids are caught only here, after the handshake. The second login
            // gets loginfailed:duplicate, and its stream is force-closed.
            if (collection.AddSession(sess)) {
              // Must be Running before the monitor starts, because ConnectionMonitor loops only
              // while the state is Running.
              sess.State = Session.SessionState.Running;                    //Fini, set the session to running status
              sess.cmdStream.Start();                     //Start the cmd's stream reader thread
              sess.StartConnectionMonitor();                //Connection montitor will test the cmd streams status and also the kaReceiveTimeout (KA = keep alive) DateTime, which is reset by each keep alive received from the remote session
              sess.SendCmd("cmd=loginComplete",ref errMsg);
              SystemMessage(Sesid + " connected.");
              if (enableLogging) {
                log.Information("Connection accepted from " + Sesid + " (" + remoteString + ").");
              }
            } else {
              sess.SendCmd("cmd=loginfailed:duplicate", ref errMsg);
              sess.cmdStream.ForceClose();
            }
          
            return;
          }//End cmd roll request

        

          if ((roll.ToLower().Equals("data"))) {
            // A data stream needs both a stream id and the id of an existing session.
            if (Strid.Equals("")| Sesid.Equals("")) { try { stream.Close(); } catch (Exception) { } try { client.Close(); } catch (Exception) { } return; }
            Session sess = null;
            if (collection.GetSession(Sesid,ref sess)) {                //Look for the session in question, since it will hold the tcpstream (a class that manages the in and out data pipes)
              TcpStream newStream = new TcpStream(new TcpStream.CallBack(SessionCallbacks),ref client,Strid,Sesid,false,
                                                  useEncryption | forceEncryptionUse,psk, sess);           //Create a new tcp stream for the client
              // A second stream with the same id in one session is refused, and the socket is
              // closed after the error is sent.
              if (!sess.dataStreamCollection.TryAdd(Strid,newStream)) {
                theCmd = "<cmd>error=Could not add duplicate datastream: There is a datastream with that streamid in this session's collection already.</cmd>";
                SendConnectingMessage(theCmd, ref stream, ref client, ref sndBuffer,true);
              } else {
                theCmd = (useEncryption | forceEncryptionUse) ? "<cmd>ds:added=" + Strid + ";encmode=psk</cmd>" :
                  "<cmd>ds:added=" + Strid + "</cmd>";
                SendConnectingMessage(theCmd, ref stream, ref client, ref sndBuffer,false);
                if (useEncryption | forceEncryptionUse) {
                  theCmd = "<cmd>encryption=test</cmd>";
                  SendConnectingMessage(theCmd, ref stream, ref client, ref sndBuffer, false, true, psk);
                  GetCmd(client, ref theCmd, 3, true, psk,ref encryptor, ref errMsg);
                  xmlData = CmdToXmlObject(theCmd);
                  // A failed key test removes the new stream again, so the id can be reused.
                  if (!xmlData.GetAttribute("", "encryption").Equals("ok")) { newStream.Close(false, false); sess.dataStreamCollection.TryRemove(newStream.StreamId, out newStream); return; }
                  newStream.Start();
                } else { newStream.Start(); }
              }
            } else {
              theCmd = "<cmd>error=Could not add datastream: Session not found.</cmd>";
              SendConnectingMessage(theCmd, ref stream, ref client, ref sndBuffer,true);
            }//End Else
          }
        } else {                                  //Remote client didn't follow correct connection procedure, drop the connection
          try { stream.Close(); } catch (Exception) { }
          try { client.Close(); } catch (Exception) { }
          if (enableLogging) {
            log.Error("A connection attempt from " + remoteString + " was rejected because the remote machine failed to initaite the communication procedure.");
          }
        }
      } catch (Exception err) { 
        if (enableLogging) {
          log.Error("DetermineConnectionRoll: New connection failure! :"+err.Message);
        }
        return; 
      }
    }

    /// <summary>
    /// id is not used, and the message is delivered with an empty session tag on its own thread.
    /// </summary>
    private void SystemMessage(string msg, string id="") {
      Thread messThr = new Thread(new ParameterizedThreadStart(InternalMessage));
      messThr.Start(msg);
    }

    private void InternalMessage(object o) {
      callback.Invoke((string)o, null, 0, "");
    }



    #region collectionclasses

    /// <summary>
    /// lastUpdate moves on every successful add or remove. UpdateSessionList polls it to detect
    /// changes, and Clear does not move it.
    /// </summary>
    public class SessionCollection {
      private EventLogger log = new EventLogger("TcpComm Library");
      private ConcurrentDictionary<string,Session> collection = new ConcurrentDictionary<string,Session>();
      private DateTime lastUpdate = DateTime.Now;
      private object updateLock = new object();

      public Boolean AddSession(Session session) {
        Boolean result = collection.TryAdd(session.SessionId, session);
        if (result) lock (updateLock) { lastUpdate = DateTime.Now; }
        return result;
      }

      /// <summary>
      /// Removing a session also force-closes its command stream, ignoring any error from that.
      /// </summary>
      public Boolean RemoveSession(string id) {
        Session s;
        if (collection.TryRemove(id,out s)) {
           try {s.cmdStream.ForceClose();} catch (Exception) { }
          lock(updateLock) {
            lastUpdate=DateTime.Now;
          }
          return true;
        } else return false;
      }

      public DateTime GetLastUpdateTime() {
        DateTime dt;
        lock(updateLock) { dt = lastUpdate; }
        return dt;
      }

      public Boolean GetSession(string sessionId,ref Session session) {
        return collection.TryGetValue(sessionId,out session);
      }

      public ICollection<string> GetConnectedSessionIds() {
        return collection.Keys;
      }

      public ICollection<Session> GetConnectedSessions() {
        return collection.Values;
      }

      public void Clear() {
        collection.Clear();
      }
    }
    #endregion

    /// <summary>
    /// A session object manages communication connections for a single client
    /// </summary>
    public class Session {
      #region variables
      public enum SessionState:Int32 {Running, Stopped, Closed, Closing,Created}
      public Utilities.TcpStream cmdStream;
      public string SessionId;
      public SessionState State = SessionState.Created;
      public Boolean accesptsPortTunnels=false;
      public Boolean continueMonitoring;
      Boolean      silentShutdown  = false;
      MemoryStream datain          = new MemoryStream();
      Boolean      useEncryption   = false;
      string       tunnelPassword       = "";
      private SessionCollection collection;
      private CallbackPrototype ServerCallback;
      private DateTime kaReceiveTimeout = DateTime.Now;
      private TcpStream lastDataStream;
      private Boolean doSessionUpdating = false;
      public ConcurrentDictionary<string, Utilities.TcpStream> dataStreamCollection = new ConcurrentDictionary<string, Utilities.TcpStream>();
      private ConcurrentDictionary<string, SessionTask> taskCollection = new ConcurrentDictionary<string,SessionTask>();
      private ConcurrentDictionary<string, FileTransfer.Reader> fileTransferReaders=new ConcurrentDictionary<string,FileTransfer.Reader>();
      private ConcurrentDictionary<string, FileTransfer.Writer> fileTransferWriters = new ConcurrentDictionary<string, FileTransfer.Writer>();
      private Boolean monitorRunning;
      private object sessionRemovalLock = new object();
      private Boolean sessionRemoved = false;
      private object cmdLock = new object();
      #endregion

      public Session(ref TcpClient theNewClient, string Sesid, string streamid, ref SessionCollection _collection, CallbackPrototype _callback, Boolean _useEncryption,string _psk) {
        SessionId           = Sesid;
        collection     = _collection;   
        ServerCallback        = _callback;
        useEncryption   = _useEncryption;
                                                                                 //Establish the TcpStream object, within which the remote client's command tcpstream will be passed to
        cmdStream       = new Utilities.TcpStream(new  Utilities.TcpStream.CallBack(StreamCallbacks),ref theNewClient,streamid,
                              SessionId,true,useEncryption,_psk,this);
      }

      /// <summary>
      /// Only the first caller tears the session down: the state check stops most repeats, and
      /// sessionRemoved under the lock stops races. Order: leave the collection, close the data
      /// streams, close the command stream, then stop the monitor.
      /// </summary>
      public void Close(Boolean Silently = false,Boolean notifyPartner=true) {
        if ((State==SessionState.Closed) | (State==SessionState.Closing)) return;
        State = SessionState.Closing;
        silentShutdown=Silently;
        doSessionUpdating=false;
        lock(sessionRemovalLock) {
          if (sessionRemoved) { return; }
          sessionRemoved=true;
        }
        RemoveThisSession();
        foreach (TcpStream streamToClose in dataStreamCollection.Values) {
          streamToClose.Close(false,false);
        }
        dataStreamCollection.Clear();
        cmdStream.Close(notifyPartner,false);
        continueMonitoring=false;
        // ConnectionMonitor clears monitorRunning before it calls Close itself, so this wait
        // cannot block on its own thread.
        while (monitorRunning) {Thread.Sleep(1);}
        State = SessionState.Closed;
      }

      /// <summary>
      /// The stream leaves the collection before the remote end is told, so no new send can select
      /// it. The socket is closed on a separate thread.
      /// </summary>
      public Boolean CloseDataStream(string streamName, ref string errMsg,Boolean Silently=false) {
        TcpStream datastream=null;
        if (dataStreamCollection.TryRemove(streamName,out datastream)) {
          if (!SendCmd("cmd=closedatastream;streamname=" + streamName, ref errMsg)) { return false; }
          new Thread(new ThreadStart(() => datastream.Close(false,true))).Start();
          return true;
        } else { errMsg = "Datastream not found in the collection."; return false; }
      }

      public string GetTunnelPassword() {
        return tunnelPassword;
      }

      public void SetTunnelPassword(string newPassowrd) {
        tunnelPassword = newPassowrd;
      }

      public void RemoveThisSession() {
        collection.RemoveSession(SessionId);
        ServerCallback("Disconnected.",null,0,SessionId);
      }

      public void StartConnectionMonitor() {
        Thread thread = new Thread(new ThreadStart(ConnectionMonitor));
        thread.Start();
      }

      /// <summary>
      /// Ends the session when the command stream stops, the state leaves Running, monitoring is
      /// turned off, or no keep-alive has arrived for over 10 seconds. The first deadline is set 2
      /// s ahead, so a silent client lasts about 12 s.
      /// </summary>
      private void ConnectionMonitor() {
        EventLogger log = new EventLogger("TcpComm Library");
        kaReceiveTimeout=DateTime.Now.AddSeconds(2);
        continueMonitoring=true;
        monitorRunning=true;
        Thread.Sleep(1000);
        while ((cmdStream.isRunning) & (State==SessionState.Running) & (continueMonitoring)) {
          if (kaReceiveTimeout < DateTime.Now.Subtract(new TimeSpan(0,0,10))) break;
          Thread.Sleep(1);
        }
        monitorRunning=false;
        Close();
      }

      /// <summary>
      /// Messages tagged "cmd" are handled here. All others go to the server callback, except after
      /// a silent shutdown, when they are dropped.
      /// </summary>
      private void StreamCallbacks(string msg, byte[] buffer, int numBytesContained,string sessionId) {
        if (msg=="cmd"){
          CommandHandler(BytesToString(buffer,numBytesContained,true));
        } else {   
          if (!silentShutdown)ServerCallback(msg,buffer,numBytesContained,sessionId);          //If this is a standard termination (the remote client closed the connection on purpose) throw away any extraneous messages.
        }
      }


      private void SendReply() {
        string errMsg = "";
        SendCmd("cmd=0",ref errMsg);
      }

      /// <summary>
      /// Replies to the session named in sessionname, not to this one. Ids are joined with a
      /// backslash, e.g. "SessionList:a\b\c".
      /// </summary>
      private void HandleSessionListRequest(object o) {
        string theCmd = (string)o;
        Tools.XmlObject xml = CmdToXmlObject(theCmd);
        string errMsg = "";
        Session thisSession=null;
        if (collection.GetSession(xml.GetAttribute("","sessionname"),ref thisSession)) {
          ICollection<string> sessionids = collection.GetConnectedSessionIds();
          string susbtituteCommand = "";
          foreach (string sesid in sessionids) {
            if (susbtituteCommand.Equals("")) {
              susbtituteCommand = "SessionList:" + sesid;
            } else {
              susbtituteCommand = susbtituteCommand + "\\" + sesid;
            }
          }
          if (!thisSession.SendCmd("cmd=taskresponse;taskid=" + xml.GetAttribute("","taskid") + 
            ";response=" + susbtituteCommand, ref errMsg)) {
              xml.EditAttribute("","cmd",errMsg);
          }
        }
      }

      private class UpdateSessionData {
        public string StreamName;
        public Boolean includeManagementConsoles;
      }

      /// <summary>
      /// This callback thread sends this session's subscribed data stream an update whenever the session list changes.  
      /// </summary>
      private void UpdateSessionList(object o) {
        string streamName = ((UpdateSessionData)o).StreamName;
        Boolean includeManagementConsoles = ((UpdateSessionData)o).includeManagementConsoles;
        // Starts about 1000 days in the past so that the first pass always sends.
        DateTime lastUpdateSentTime = DateTime.Now.Subtract(new TimeSpan(1000,0,0,0));
        TcpStream updateChannel = null;
        string lastUpdateSent = "";
        string sendThisUpdate = "";
        string errMsg = "";


        // A second start request stops the loop already running by clearing the flag and waiting 1
        // s before starting its own.
        if (doSessionUpdating) {
          doSessionUpdating = false;
          Thread.Sleep(1000);
        }

        doSessionUpdating = true;
        while ((State == SessionState.Running) & (doSessionUpdating == true)) {
          if (lastUpdateSentTime < collection.GetLastUpdateTime()) {
            if (dataStreamCollection.TryGetValue(streamName,out updateChannel)) {                           //Try and find the stream that will receive our update
              ICollection<string> sids = collection.GetConnectedSessionIds();
              foreach (string sesid in sids) {
                // Without includeManagementConsoles, ids containing PORT_MANAGMENT_CONSOLE are
                // skipped, e.g. "a", "PORT_MANAGMENT_CONSOLE1", "b" give "a\b".
                if (sendThisUpdate.Equals("")) { sendThisUpdate += includeManagementConsoles ? sesid : (sesid.Contains("PORT_MANAGMENT_CONSOLE")) ? "" : sesid; } else { 
                  sendThisUpdate += includeManagementConsoles ? "\\" + sesid : (sesid.Contains("PORT_MANAGMENT_CONSOLE")) ? "" : "\\" + sesid;
                }
              }
              if (!lastUpdateSent.Equals(sendThisUpdate) & !sendThisUpdate.Equals("")) {
                byte[] updateStr = StringToBytes("cmd=sessionlistupdate;" + sendThisUpdate, true);
                if (!updateChannel.Write(updateStr, 0, updateStr.Length,ref errMsg,false)) break;
                lastUpdateSent = sendThisUpdate;
              }
              sendThisUpdate = "";
              lastUpdateSentTime = collection.GetLastUpdateTime();
            }  else break;                                                                                  //Bail out of this wile loop, if the update stream can't be found there is no reason to continue this search for updates
          }
          Thread.Sleep(10);
        }
        doSessionUpdating = false;
      }

      /// <summary>
      /// Parses one raw command. A single command can match more than one branch below, and each
      /// match runs independently.
      /// </summary>
      private void CommandHandler(string rawCommand) {
        string errMsg = "";
        Tools.XmlObject xml = CmdToXmlObject(rawCommand);
        if (xml.GetAttribute("","cmd").Equals("0")) {
          // A keep-alive resets the monitor's deadline. The reply goes out on its own thread so
          // the stream reader is not held up.
          kaReceiveTimeout = DateTime.Now;                        //Keep alive timer
          Thread subbedThread = new Thread(new ThreadStart(SendReply));               //Spawn a thread to send a reply
          subbedThread.Start();                                                       //Start the thread
        } else {
          if (xml.GetAttribute("","cmd").Equals("getsessionlist") & !xml.GetAttribute("","sessionname").Equals("") & !xml.GetAttribute("","taskid").Equals("")) {
            Thread subbedThread = new Thread(new ParameterizedThreadStart(HandleSessionListRequest));
            subbedThread.Start(rawCommand);
          }
          if (xml.GetAttribute("","cmd").Equals("startsessionlistupdates") & !xml.GetAttribute("","streamname").Equals("")) {
            if (xml.GetAttribute("","includemanagementconsoles").Equals("")) {
              xml.EditAttribute("", "includemanagementconsoles", "false");
            }
            Thread subbedThread = new Thread(new ParameterizedThreadStart(UpdateSessionList));
            subbedThread.Start(new UpdateSessionData() { StreamName = xml.GetAttribute("", "streamname"),
            includeManagementConsoles = Boolean.Parse(xml.GetAttribute("", "includemanagementconsoles")) });
          }
          // Commands naming a target client are relayed to that session with the cmd tags
          // stripped. Failures go back to this session as a taskresponse carrying the same taskid.
          if ((!xml.GetAttribute("","targetclient").Equals("")) & (!xml.GetAttribute("","sessionname").Equals("")) &
            (!xml.GetAttribute("","taskid").Equals(""))) {
            Session theTargetSession = null;
            if (collection.GetSession(xml.GetAttribute("","targetclient"),ref theTargetSession)) {
                try {
                  if (!theTargetSession.SendCmd(rawCommand.Replace("<cmd>", "").Replace("</cmd>", ""), ref errMsg)) {
                    SendCmd("cmd=taskresponse;taskid=" + xml.GetAttribute("","taskid") + ";response=" + errMsg,ref errMsg); 
                  }  
                } catch (Exception) {
                  SendCmd("cmd=taskresponse;taskid=" + xml.GetAttribute("","taskid") + ";response=" + errMsg,ref errMsg); 
                }             
            } else {
              SendCmd("cmd=taskresponse;taskid=" + xml.GetAttribute("","taskid") + ";response=Session not found",ref errMsg); 
            }
          } else {
              if (xml.GetAttribute("", "cmd").Equals("shutdown")) {
                Thread subbedThread = new Thread(new ThreadStart(ShutDown));
                subbedThread.Start();
              }
              if ((xml.GetAttribute("","cmd").Equals("closedatastream")) & (!xml.GetAttribute("","sessionname").Equals("")) & (!xml.GetAttribute("","streamname").Equals(""))) {
                TcpStream ts = null;
                if (dataStreamCollection.TryRemove(xml.GetAttribute("","streamname"),out ts)) {
                  if (xml.GetAttribute("","silently").Equals("")) { xml.EditAttribute("","silently","false"); }
                  // With remotesessionname, the matching stream on the partner session is removed,
                  // and both ends are closed with notification.
                  if (!xml.GetAttribute("","remotesessionname").Equals("")) {
                    //Close the other stream on the remote partner side
                    ts.Close(true,false);
                    Session rms = null;
                    try {
                      if (collection.GetSession(xml.GetAttribute("","remotesessionname"),ref rms)) {
                        TcpStream trms = null;
                        if (rms.dataStreamCollection.TryRemove(xml.GetAttribute("","streamname"),out trms)) {
                          rms.SendCmd("cmd=closedatastream;streamname=" + xml.GetAttribute("","streamname"),ref errMsg);
                          trms.Close(true,false);
                        }
                      }
                    } catch (Exception) { }
                  } else {
                    // Paired relay streams are closed on another thread, because closing one side
                    // also has to message the partner session.
                    if (ts.paired) {
                      Thread subbedThread = new Thread(new ParameterizedThreadStart(CloseDataStreamPair));
                      subbedThread.Start(ts);
                    } else {
                      ts.Close(false,Boolean.Parse(xml.GetAttribute("","silently")));                   //Close without notifying the remote end of the stream
                    }
                  }
                }
              }//End clodatastream command 

              if ((xml.GetAttribute("","cmd").Equals("createrelaypair")) & (!xml.GetAttribute("","sessionname").Equals("")) &            //This is the command sent by a requesting session
                (!xml.GetAttribute("","remotesessionname").Equals("")) & (!xml.GetAttribute("","taskid").Equals("")) & 
                (!xml.GetAttribute("","streamname").Equals(""))
                  ) {
                Thread subbedThread = new Thread(new ParameterizedThreadStart(CreateRelayPair));
                subbedThread.Start(rawCommand);
              }
              if (xml.GetAttribute("", "cmd").Equals("senddirectorycontents") &
                (!xml.GetAttribute("", "sessionname").Equals("")) &
                (!xml.GetAttribute("", "taskid").Equals(""))) {
                  Thread subbedThread = new Thread(new ParameterizedThreadStart(SendDirectoryContents));
                  subbedThread.Start(xml.GetAttribute("", "sessionname") +"//"+ xml.GetAttribute("", "taskid"));
              } else if (!xml.GetAttribute("", "msg").Equals("")) { ServerCallback("cmdMsg:" + xml.GetAttribute("", "msg"), null, 0, SessionId); }
            }
          }
        }

        /// <summary>
        /// The reply has the form "DIRECTORY_CONTENTS:://dir1//dir2::FILES:://f.txt:120", i.e. each
        /// file name is followed by its length. If the directories cannot be listed, the reply
        /// keeps only the header and still tries the files.
        /// </summary>
        private void SendDirectoryContents(Object o) {
            string[] responseTaggingNeeds = Regex.Split((string)o,"//");
            if (responseTaggingNeeds.Length < 2) return;
            string sessionName = responseTaggingNeeds[0];
            string directory = responseTaggingNeeds[1];
            string error="";
            DirectoryInfo dr;
            DirectoryInfo[] dirz;
            FileInfo[] fi;
            StringBuilder sb = new StringBuilder();
            Session target = null;
            if (!collection.GetSession(sessionName, ref target)) return;
            sb.Append("DIRECTORY_CONTENTS::");
            
            try{dr = new DirectoryInfo(directory);
            }catch (Exception){ sb.Append("::FILES::"); target.SendText(sb.ToString(),ref error);return;} //Not a directory, or not found, send empty record
            
            try { dirz = dr.GetDirectories();
            foreach (DirectoryInfo di in dirz) {
              if (sb.Equals("")) {sb.Append(di.Name);} else {sb.Append("//"); sb.Append(di.Name);}
            }
            }catch (Exception) { sb.Clear(); sb.Append("DIRECTORY_CONTENTS::"); }
            sb.Append("::FILES::");
            try { fi = dr.GetFiles();
            foreach (FileInfo fl in fi) { sb.Append("//"); sb.Append(fl.Name); sb.Append(":");sb.Append(fl.Length.ToString());}
            } catch { }
            target.SendText(sb.ToString(),ref error);
        }

        /// <summary>
        /// If the partner session is still running, it is told to drop its side silently before
        /// both sockets close. Any exception is swallowed.
        /// </summary>
        private void CloseDataStreamPair(object o) {
          try {
            TcpStream tcs = (TcpStream)o;
            Session partner = tcs.partner.session;
            string errMsg="";
            if (partner.State == SessionState.Running) {
              partner.SendCmd("cmd=closedatastream;streamname=" + tcs.StreamId + ";silently=true;sessionname=closePair",ref errMsg);
              TcpStream p = null;
              partner.dataStreamCollection.TryRemove(tcs.StreamId,out p);
              tcs.partner.Close(false,true);        //Close the partner pair's socket
            }
            tcs.Close(false,true);
          }catch (Exception) { }
        }

        /// <summary>
        /// Finds both sessions in one pass, then creates a stream of the same name on each in
        /// parallel and pairs them. Every outcome is reported to this session as a taskresponse for
        /// the given taskid.
        /// </summary>
        private void CreateRelayPair(object o) {
          string theCmd = (string)o;
          Tools.XmlObject xml = CmdToXmlObject(theCmd);
          Utilities.EventLogger log = new Utilities.EventLogger("TcpComm Communications Library");
          string errMsg="";
          string theStep="";
          string logStr="";
          string targetId=xml.GetAttribute("","sessionname");          //The session for which the requesting session needs data
          string requestingId=xml.GetAttribute("","remotesessionname");

          Session targetSession=null;
          Session requestingSession=null;
          foreach (Session sess in collection.GetConnectedSessions()) {                           //Find the target session
            if (sess.SessionId.Equals(targetId))
            {
              targetSession = sess;
            }
            if (sess.SessionId.Equals(requestingId))
            {
              requestingSession = sess;
            }
            if ((targetSession!=null) & (requestingSession!=null)) break;
          }
          if ((targetSession == null) | (requestingSession == null)) {
            // If both sessions are missing, two responses are sent.
            if (targetSession==null) {SendCmd("cmd=taskresponse;taskid=" + xml.GetAttribute("","taskid") + ";response=Session " + targetId + " was not found in the collection.",ref errMsg);}
            if (requestingSession==null) { SendCmd("cmd=taskresponse;taskid=" + xml.GetAttribute("","taskid") + ";response=Session " + requestingId + " was not found in the collection.",ref errMsg);}
            return;
          }
          try {
          DataStreamCreator dstrtor = new DataStreamCreator(ref targetSession, xml.GetAttribute("","streamname"),ref collection);
          DataStreamCreator dstrtorRequestor = new DataStreamCreator(ref requestingSession,xml.GetAttribute("","streamname"),ref collection);
          // Busy-waits until both creators finish, whether they succeeded or not.
          while((!dstrtor.complete) || (!dstrtorRequestor.complete)) {Thread.Sleep(1);}
          if (!dstrtor.succeeded) { SendCmd("cmd=taskresponse;taskid=" + xml.GetAttribute("","taskid") + ";response=" + dstrtor.errorMessage, ref errMsg); return; }
          if (!dstrtorRequestor.succeeded) { SendCmd("cmd=taskresponse;taskid=" + xml.GetAttribute("","taskid") + ";response=" + dstrtorRequestor.errorMessage, ref errMsg); return; }
            theStep = "Pairing the datastreams";
            if (!dstrtor.dataStream.CreateRelayPair(ref dstrtorRequestor.dataStream, ref errMsg)) {SendCmd("cmd=taskresponse;taskid=" + xml.GetAttribute("","taskid") + ";response=" + errMsg, ref errMsg); return; }
            theStep = "Sending the success message";
            SendCmd("cmd=taskresponse;taskid=" + xml.GetAttribute("","taskid") + ";response=ok",ref errMsg);
        }catch (Exception err) { 
          try { logStr = "Error thrown while creating relay pair at step: " + theStep + " for: " + xml.GetAttribute("","sessionname") + ": " + err.Message; SendCmd("cmd=taskresponse;taskid=" + xml.GetAttribute("","taskid") + ";response=" + logStr, ref errMsg); } catch (Exception) { }
        }
      }

      /// <summary>
      /// Acknowledges first and waits 500 ms so the reply can go out before the silent close. The
      /// remote end is not told again.
      /// </summary>
      private void ShutDown() {
        string errMsg="";
        SendCmd("cmd=close:ok",ref errMsg);
        collection.RemoveSession(SessionId);
        Thread.Sleep(500);
        Close(true,false);
      }

      /// <summary>
      /// Sends a message over the command data stream. These messages are destined for the remote objects client portal within TcpComm
      /// </summary>
      public Boolean MsgThroughCmdStream(string cmd, ref String errMsg) {
        // cmdLock serialises writes so that packets from different threads do not interleave on
        // the command stream.
        lock (cmdLock) {
          Byte[] sendBytes = StringToBytes("msg=" + cmd, true);
          return cmdStream.Write(sendBytes, 0, sendBytes.Length, ref errMsg, false);
        }
      }

      /// <summary>
      /// Sends a command directly to the remote objects communication processor
      /// </summary>
      public Boolean SendCmd(string cmd, ref String errMsg) {
        lock (cmdLock) {
          Byte[] sendBytes = StringToBytes(cmd,true);
          return cmdStream.Write(sendBytes, 0, sendBytes.Length,ref errMsg,false);
        }
      }

      /// <summary>
      /// With no stream named, sends over SYSTEM_AUTO_UTILITY_STREAM, which is created on first use
      /// with a 10 s wait and is not recreated after a disconnect.
      /// </summary>
      public Boolean SendText(String msg, ref String errMsg) {
        TcpStream selectedStream = null;
        if (!dataStreamCollection.TryGetValue("SYSTEM_AUTO_UTILITY_STREAM",out selectedStream)){
          if (!CreateDataStream("SYSTEM_AUTO_UTILITY_STREAM", ref errMsg, false, 10)) { errMsg="Could not find or create a stream with which to deliver this message."; return false;  }
          if (!dataStreamCollection.TryGetValue("SYSTEM_AUTO_UTILITY_STREAM", out selectedStream)) { errMsg = "Could not find or create a stream with which to deliver this message."; return false; }
        }
        return SendText(msg, selectedStream.StreamId,ref errMsg);
      }

      public Boolean SendText(string msg,string _streamId,ref String errMsg) {
        return SendArray(StringToBytes(msg, true), _streamId,ref errMsg);
      }

      public Boolean SendArray(byte[] buffer,string _streamId,ref String errMsg) {
        return SendArray(buffer, buffer.Length, _streamId, ref errMsg);
      }
      
      public Boolean SendArray(byte[] buffer,int numBytesToSend,string _streamId,ref String errMsg) {
        TcpStream selectedStream = null;
        // Reuses the last stream while it has the same id and is still connected, which skips the
        // dictionary lookup.
        if ((lastDataStream != null) && ((lastDataStream.StreamId == _streamId) && (lastDataStream.State==TcpStream.StreamState.Connected))) {
          selectedStream = lastDataStream;
        } else {
          if (!dataStreamCollection.TryGetValue(_streamId, out selectedStream)) { errMsg = "DataStream not found."; return false; }
          lastDataStream = selectedStream;                          //Caching
        }
        if (numBytesToSend > buffer.Length) { errMsg = "You can not send " + numBytesToSend + " when the array only contains " + buffer.Length + " bytes.";return false; }
        if (selectedStream.isRunning) { if (!selectedStream.Write(buffer, 0, numBytesToSend,ref errMsg,false)) { return false; } } else { errMsg = _streamId + " is not running. No data can be sent."; return false; }
        return true;
      }

      public ICollection<string> GetDataStreamList() {
        return dataStreamCollection.Keys;
      }

      /// <summary>
      /// DoTask blocks until complete is set. bgLoop itself only ever completes with failure, on a
      /// send error or timeout, so a successful result must be set on complete and resultFlag from
      /// outside.
      /// </summary>
      private class SessionTask {
        public DateTime timeout;
        public Session cmdStream;
        private Thread task;
        private string errMsg;
        public string response = "";
        public string taskId="";
        public string startupParams="";
        public Boolean complete = false;
        public Boolean resultFlag = false;
        public string fromSession="";

        public Boolean DoTask(Session _cmdStream,DateTime _timeout,ref string _errMsg) {
          cmdStream = _cmdStream;
          timeout = _timeout;
          task = new Thread(new ThreadStart(bgLoop));
          task.Start();
          while (!complete) { Thread.Sleep(1); }

          _errMsg = errMsg;
          return resultFlag;
        }

        private void bgLoop() {
          if (!cmdStream.SendCmd(startupParams + ";taskid=" + taskId, ref errMsg)) {
            resultFlag = false; complete = true;
          } else {
            while (!complete) {
            if (DateTime.Now > timeout) {
              errMsg = "Request timed out.";
              resultFlag = false;
              complete = true;
              return;
            }
            Thread.Sleep(1);
            }
          }
        }
      }

      /// <summary>
      /// Asks the remote end to connect a new data stream. The remote end's incoming "data"
      /// connection is what adds the stream to dataStreamCollection, so this polls every 10 ms
      /// until the timeout, then waits until the stream is running or has left the Connected state.
      /// </summary>
      public Boolean CreateDataStream(string streamName,ref string errMsg,Boolean reCreateOnDisconnect=false,int timeoutSeconds=10) {
        if (dataStreamCollection.Keys.Contains(streamName)) { errMsg = "Stream already exists:" + streamName; return false; }
        string cmd = "cmd=createstream;recreate=" + reCreateOnDisconnect.ToString().ToLower() + ";streamname=" + streamName;

        SendCmd(cmd,ref errMsg);
        DateTime timeout = DateTime.Now.AddSeconds(timeoutSeconds);
        while ((!dataStreamCollection.Keys.Contains(streamName)) & (DateTime.Now < timeout)) { Thread.Sleep(10); }
        if (dataStreamCollection.Keys.Contains(streamName)) {
          TcpStream stream;
          if (!dataStreamCollection.TryGetValue(streamName, out stream)) { errMsg = "Could not retreive the new datastream from the collection."; return false; }
          while (!stream.isRunning & (stream.State == TcpStream.StreamState.Connected)) { Thread.Sleep(1); }
          if (!stream.isRunning) { errMsg = "The datastream " + streamName + " closed before it started."; return false; }
          return true;
        } else {
          errMsg = "Datastream was not created before the timeout peroid (" + timeoutSeconds.ToString() + " seconds) expired.";
          return false;
        }
      }

      /// <summary>
      /// Work starts in the constructor on its own thread, and callers poll complete. An existing
      /// stream with the same name counts as success and is reused.
      /// </summary>
      private class DataStreamCreator {
        public Boolean complete = false;
        public Boolean succeeded = false;
        public string errorMessage = "";
        public TcpStream dataStream = null;
        public Session session=null;
        private string sessionName="";
        private string streamName="";
        private SessionCollection collection=null;

        public DataStreamCreator(string _sessionName,string _streamName,ref SessionCollection _collection) {
          sessionName=_sessionName;
          streamName=_streamName;
          collection=_collection;
          new Thread(new ThreadStart(DoWork)).Start();
        }

        public DataStreamCreator(ref Session _session, string _streamName,ref SessionCollection _collection) {
          session=_session;
          sessionName=session.SessionId;
          streamName=_streamName;
          collection=_collection;
          new Thread(new ThreadStart(DoWork)).Start();
        }

        private void DoWork() {
          if (session == null) {
            if (!collection.GetSession(sessionName,ref session)) { errorMessage = "Could not find the session (" + sessionName + ") in the session collection."; succeeded = false; complete = true; return; }
          }
          if (!session.CreateDataStream(streamName, ref errorMessage, true, 15)) {
            if (!errorMessage.ToLower().Contains("stream already exists")) {
              errorMessage = "Could not create a new datastream in " + session.SessionId + " because of the following error: " + errorMessage + "\n\n"; succeeded = false; complete = true; return;
            }
          }
          if (!session.dataStreamCollection.TryGetValue(streamName, out dataStream)) { errorMessage = "Could not retrieve datastream " + streamName + " from the collection after creation."; succeeded = false; complete = true; return; }
          succeeded = true;
          complete = true;
          return;
        }
      }
    }
  }
}
