using System;
using System.Collections.Generic;
using System.Linq;

namespace Communication.Tcp {
  /// <summary>
  /// It manage the tcp communication on the client side.
  /// </summary>
  public sealed class TcpPacketManager {

    #region Attributes

    /// <summary>
    /// Unique instance of the class.
    /// </summary>
    private static readonly TcpPacketManager __Instance = new TcpPacketManager();

    /// <summary>
    /// Gateway for the tcp communication on the client side.
    /// </summary>
    private static TcpPacketGateway __TcpPacketGateway;

    /// <summary>
    /// List of packets which are waiting for an answer.
    /// </summary>
    private List<DataPacket> __WaitingForAnswerPackets;

    /// <summary>
    /// Object used to lock the send and receive calls.
    /// </summary>
    private Object __SendReceiveLockObject;

    /// <summary>
    /// Object used to lock the method Notify.
    /// </summary>
    private Object __NotifyLockObject;

    #endregion


    /// <summary>
    /// This event is invoked when something change in the program.
    /// It allows us to send notification to the user.
    /// </summary>
    public event CommandReceivedEventHandler NotificationReceived;

    #region Constructors

    /// <summary>
    /// Constructor of the class.
    /// </summary>
    private TcpPacketManager() {
      __WaitingForAnswerPackets = new List<DataPacket>();
      __SendReceiveLockObject = new Object();
      __NotifyLockObject = new Object();
    }

    #endregion


    #region Properties

    /// <summary>
    /// Accessor to the unique instance of the class.
    /// </summary>
    /// <returns>Unique instance of the class.</returns>
    public static TcpPacketManager Instance {
      get {
        // The instance exists from type load, but it is handed out only after Initialize has
        // created the gateway.
        if (!IsInitialized()) {
          throw new InvalidOperationException();
        }
        return __Instance;
      }
    }

    public bool IsConnected {
      get {
        return __TcpPacketGateway.IsConnected;
      }
    }

    #endregion


    #region Methods

    /// <summary>
    /// It checks if the class has already been initialized.
    /// </summary>
    /// <returns>true if the class has already been initialized.</returns>
    private static bool IsInitialized() {
      return (__TcpPacketGateway != null);
    }

    /// <summary>
    /// Initialization of the class.
    /// </summary>
    /// <param name="host">Name of the host.</param>
    /// <param name="sendReceivePort">Number of the port used to send and receive data.</param>
    /// <param name="notifyPort">Number of the port used to notify the client when something happen.</param>
    public static void Initialize(string host, ushort sendReceivePort, ushort notifyPort) {
      if (String.IsNullOrEmpty(host)) {
        // A null or empty host throws and leaves any earlier gateway in place.
        throw new ArgumentException(null, paramName: "host");
      } else {
        // Calling Initialize again replaces the gateway. A handler attached by Listen stays on the
        // previous gateway.
        __TcpPacketGateway = new TcpPacketGateway(host, sendReceivePort, notifyPort);
      }
    }

    /// <summary>
    /// It sends a DataPacket in parameter and wait for the data it has to receive from the AdaptationServer.
    /// </summary>
    /// <param name="dataPacket">Packet to send.</param>
    /// <returns>The receives data.</returns>
    public DataPacket Send(DataPacket dataPacket) {
      DataPacket transferedDataPacket;
      BinaryDataFormatter binaryDataFormater;
      byte[] sendedData, receivedData;

      if (dataPacket == null) {
        throw new ArgumentNullException("dataPacket");
      }

      // The packet is listed as waiting before it is serialized and sent.
      __WaitingForAnswerPackets.Add(dataPacket);
      binaryDataFormater = new BinaryDataFormatter();
      sendedData = binaryDataFormater.Serialize(dataPacket);
      receivedData = null;
      // The lock covers both the request and its reply, so a reply cannot be read by a thread
      // other than the one whose request it answers.
      lock (__SendReceiveLockObject) {
        receivedData = __TcpPacketGateway.Send(sendedData);
      }
      transferedDataPacket = binaryDataFormater.Deserialize(receivedData);
      // The packet is removed from the waiting list only when the answer carries the same
      // RequestId. Otherwise the call throws.
      if (transferedDataPacket.RequestId == dataPacket.RequestId) {
        __WaitingForAnswerPackets.Remove(dataPacket);
      } else {
        throw new TcpCommunicationException("Wrong request id in the answer DataPacket");
      }
      return transferedDataPacket;
    }

    /// <summary>
    /// It sends a DataPacket in parameter.
    /// </summary>
    /// <param name="dataPacket">Packet to send.</param>
    public void SendWithoutAnswer(DataPacket dataPacket) {
      if (dataPacket == null) {
        throw new ArgumentNullException("dataPacket");
      }
      BinaryDataFormatter binaryDataFormater = new BinaryDataFormatter();
      byte[] sendedData;

      sendedData = binaryDataFormater.Serialize(dataPacket);
      lock (__SendReceiveLockObject) {
        __TcpPacketGateway.SendWithoutAnswer(sendedData);
      }
    }

    public void Listen() {
      if (__TcpPacketGateway == null) {
        throw new ArgumentNullException("__tcpPacketGateway");
      }
      // Removing before adding keeps a repeated Listen call from attaching the handler twice,
      // which would raise NotificationReceived twice for each packet.
      __TcpPacketGateway.DataReceived -= TcpPacketGateway_DataReceived;
      __TcpPacketGateway.DataReceived += TcpPacketGateway_DataReceived;
      __TcpPacketGateway.Listen();
    }

    public void StopListening() {
      __TcpPacketGateway.DataReceived -= TcpPacketGateway_DataReceived;
      __TcpPacketGateway.Stop();
    }

    /// <summary>
    /// It allows to ping the AdaptationServer to know if the service is running.
    /// </summary>
    /// <param name="b">Ping id sent to the server.</param>
    /// <returns>Ping id received from the server.</returns>
    public static byte Ping(byte b) {
      byte[] sendedData = new byte[] { b };
      byte[] receivedData;
      // Ping is static, so it takes the instance's lock through __Instance. It shares that lock
      // with Send, so its reply cannot interleave with another request's.
      lock (__Instance.__SendReceiveLockObject) {
        receivedData = __TcpPacketGateway.Send(sendedData);
      }
      // Only the first byte of the reply is returned. An empty reply throws
      // IndexOutOfRangeException.
      return receivedData[0];
    }

    /// <summary>
    /// It notifies information about adaptation interfaces.
    /// </summary>
    /// <param name="dataPacket">DataPacket containing the information to transfer.</param>
    public void Notify(DataPacket dataPacket) {
      if (dataPacket == null) {
        throw new ArgumentNullException("dataPacket");
      }
      BinaryDataFormatter binaryDataFormater = new BinaryDataFormatter();
      byte[]sendedData = binaryDataFormater.Serialize(dataPacket);
      // Notify has its own lock and uses the gateway's Notify path rather than Send. A
      // notification therefore does not wait behind request and reply traffic.
      lock (__NotifyLockObject) {
        __TcpPacketGateway.Notify(sendedData);
      }
    }

    /// <summary>
    /// It allows to send a quick command to the AdaptationServer.
    /// </summary>
    /// <param name="byteData">The byteData to send.</param>
    /// <returns>The answer if there is one.</returns>
    public byte[] SendQuickCommand(byte[] byteData) {
      byte[] receivedData;

      if (byteData == null) {
        throw new ArgumentNullException("byteData");
      }

      lock (__SendReceiveLockObject) {
        	// The bytes go out as they are, with no serialization and no RequestId check on the
        	// answer.
        	receivedData = __TcpPacketGateway.Send(byteData);
      }

      return receivedData;
    }

    /// <summary>
    /// It allows to send a quick command to the AdaptationServer.
    /// </summary>
    /// <param name="byteData">The byteData to send.</param>
    public void SendQuickCommandWithoutAnswer(byte[] byteData) {
      if (byteData == null) {
        throw new ArgumentNullException("byteData");
      }

      lock (__SendReceiveLockObject) {
          __TcpPacketGateway.SendWithoutAnswer(byteData);
      }
    }
    #endregion


    #region Events

    private void TcpPacketGateway_DataReceived(object sender, DataReceivedEventArgs e) {
      DataPacket dataPacket;
      BinaryDataFormatter binaryDataFormater;

      if (e.ByteData == null) {
        throw new ArgumentNullException("e.ByteData");
      }
      binaryDataFormater = new BinaryDataFormatter();
      dataPacket = (DataPacket)binaryDataFormater.Deserialize(e.ByteData);
      // With no subscriber, the received packet is deserialized and then dropped.
      if (NotificationReceived != null) {
        NotificationReceived(this, new CommandReceivedEventArgs(dataPacket));
      }
    }

    #endregion
  }
}
