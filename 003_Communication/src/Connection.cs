/*
 * Keeps one process-wide link to a device, all in static fields, over a COM port, an FTD2XX USB
 * device, TCP server or client, UDP, or BACnet/IP. ComOpen reads Configuration.Current and calls
 * one of three open overloads; each one records comMode, Delay and its endpoints and then calls
 * Close, so opening one link ends the previous one. Send appends a two-byte CRC and, depending on
 * comMode, writes the frame as is, behind a six-byte header, or wrapped in a BACnet private
 * transfer. Receive waits until the incoming byte count stops changing, unwraps the frame and
 * checks the CRC, returning the payload length, 0 for nothing, or a negative count. BACnetSendPDU
 * and BACnetReceivePDU move raw PDUs over the same UDP socket.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO.Ports;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using System.Timers;
using System.Net.NetworkInformation;
using BACnet;

namespace Communication
{
    /// <summary> 
    ///  Class used to manage communication with serial, tcp or udp or bacnet device
    /// </summary> 
    public class Connection
    {
        /// <summary>
        /// One IPv4 address of a local interface, together with the interface name and description,
        /// as collected by GetEthernetHardware.
        /// </summary>
        public class EthernetHardware
        {
            public string IPaddrress;
            public string Name;
            public string Description;
            public EthernetHardware(string ip, string n, string d)
            {
                IPaddrress = ip;
                Name = n;
                Description = d;
            }
        }

        //constant supported by FTDI library
        private const byte FT_BITS_8 = (Byte)(8);
        private const byte FT_BITS_7 = (Byte)(7);
        private const byte FT_BITS_6 = (Byte)(6);
        private const byte FT_BITS_5 = (Byte)(5);
        /// <summary>
        /// These stop-bit values are codes, not counts: 0 selects one stop bit and 2 selects two.
        /// open sets 8 data bits, one stop bit and no parity with these constants.
        /// </summary>
        private const byte FT_STOP_BITS_1 = (Byte)(0);
        private const byte FT_STOP_BITS_1_5 = (Byte)(1);
        private const byte FT_STOP_BITS_2 = (Byte)(2);
        /// <summary>
        /// Parity codes passed as the last argument of FT_SetDataCharacteristics.
        /// </summary>
        private const byte FT_PARITY_NONE = (Byte)(0);
        private const byte FT_PARITY_ODD = (Byte)(1);
        private const byte FT_PARITY_EVEN = (Byte)(2);
        private const byte FT_PARITY_MARK = (Byte)(3);
        private const byte FT_PARITY_SPACE = (Byte)(4);
        /// <summary>
        /// Values follow declaration order from FT_OK = 0, so the order must match the numeric
        /// codes the FTD2XX functions return; open compares the FT_Open result against FT_OK.
        /// </summary>
        private enum FT_STATUS
        {
            FT_OK = 0,
            FT_INVALID_HANDLE,
            FT_DEVICE_NOT_FOUND,
            FT_DEVICE_NOT_OPENED,
            FT_IO_ERROR,
            FT_INSUFFICIENT_RESOURCES,
            FT_INVALID_PARAMETER,
            FT_INVALID_BAUD_RATE,
            FT_DEVICE_NOT_OPENED_FOR_ERASE,
            FT_DEVICE_NOT_OPENED_FOR_WRITE,
            FT_FAILED_TO_WRITE_DEVICE,
            FT_EEPROM_READ_FAILED,
            FT_EEPROM_WRITE_FAILED,
            FT_EEPROM_ERASE_FAILED,
            FT_EEPROM_NOT_PRESENT,
            FT_EEPROM_NOT_PROGRAMMED,
            FT_INVALID_ARGS,
            FT_OTHER_ERROR
        };

        //dll imported from FTDI (USB)
        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_Open(UInt32 uiPort, ref UInt32 ftHandle);

        /// <summary>
        /// Releases the handle obtained from FT_Open. Close calls it only when ftdidevice is
        /// non-zero.
        /// </summary>
        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_Close(UInt32 ftHandle);

        /// <summary>
        /// Reads up to dwBytesToRead bytes into lpBuffer and reports the number actually read
        /// through lpdwBytesReturned.
        /// </summary>
        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_Read(UInt32 ftHandle, byte[] lpBuffer, UInt32 dwBytesToRead, ref UInt32 lpdwBytesReturned);

        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_Write(UInt32 ftHandle, byte[] lpBuffer, UInt32 dwBytesToRead, ref UInt32 lpdwBytesWritten);

        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_SetBaudRate(UInt32 ftHandle, UInt32 dwBaudRate);

        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_SetDataCharacteristics(UInt32 ftHandle, byte uWordLength, byte uStopBits, byte uParity);

        /// <summary>
        /// Receive polls this for the receive-queue count and passes one variable for both the
        /// transmit-queue and event outputs, so only the first count is kept.
        /// </summary>
        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_GetStatus(UInt32 ftHandle, ref UInt32 lpdwAmountInRxQueue, ref UInt32 lpdwAmountInTxQueue, ref UInt32 lpdwEventStatus);


        //USB connection parameters
        private static UInt32 ftdidevice = 0;

        //serial connection options
        private static System.IO.Ports.SerialPort IOPort;
        /// <summary>
        /// Serial port name; the exact value "USB" sends Send and Receive to the FTD2XX calls
        /// instead of IOPort.
        /// </summary>
        private static String Port;
        /// <summary>
        /// Timeout in milliseconds from the last open. Receive uses it as its whole wait window,
        /// and the serial port, sockets and streams use it as read and write timeouts.
        /// </summary>
        private static int Delay;

        //general
        private static int Interval;
        /// <summary>
        /// Set by each open overload before it tries to connect. Send, Receive and the ComMode
        /// property switch on it to choose the transport.
        /// </summary>
        private static ComModeType comMode;

        //tcpudp specific
        private static TCPUDPModeType tcpudpMode;
        /// <summary>
        /// When false, TCP/UDP frames carry a six-byte header (byte 1 = invokeId, bytes 4-5 =
        /// big-endian payload length) and no CRC. When true, the CRC-bearing frame is sent and
        /// received unchanged.
        /// </summary>
        private static bool encapsulation;
        /// <summary>
        /// Shared by three modes: the accepted connection in TCP server mode, the bound socket in
        /// UDP mode, and the bound socket in BACnet/IP mode.
        /// </summary>
        private static Socket socket;
        /// <summary>
        /// Listener for TCP server mode. Send and Receive also accept on it when no client
        /// connected during open.
        /// </summary>
        private static TcpListener myList;
        /// <summary>
        /// Connected client for TCP client mode; Send and Receive use its stream.
        /// </summary>
        private static TcpClient tcpClient;
        
        //ethernet client
        private static EndPoint endPointRemote;

        //BACnet specific
        private static BACNET_ADDRESS BACnetAddr;
        /// <summary>
        /// UDP port from the BACnet open. SetBACnetAddress, BACnetSendPDU and BACnetReceivePDU
        /// build endpoints with it, so the BACnet open must come first.
        /// </summary>
        private static int BACnetPort;

        /// <summary>
        /// Receive clamps the byte counts it reads to this size, and calcCRC covers at most
        /// MAX_BUFF_LEN - 2 bytes; comDetect allocates its frame buffer with this size.
        /// </summary>
        public const int MAX_BUFF_LEN = 2048;

        /// <summary> 
        /// To get list of current available serial ports now
        /// </summary> 
        /// <param none></param> 
        /// <returns>List of serial ports</returns> 
        public static string[] GetAvailablePorts()
        {
            // Names come from the operating system. Names containing "COM" are cut after the run
            // of digits that starts at index 3, e.g. "COM12x" becomes "COM12" and "COM3" stays
            // "COM3".
            string[] ports=SerialPort.GetPortNames();

            for (int i = 0; i < ports.Length; i++)
            {
                // Digits are counted from index 3, so the trimming only gives a sensible result
                // when the name starts with "COM".
                if (ports[i].Contains("COM"))
                {
                    int j;
                    for (j = 0; j < ports[i].Length - 3; j++)
                    {
                        if (ports[i][j + 3] < '0' || ports[i][j + 3] > '9')
                            break;
                    }
                    ports[i] = ports[i].Substring(0, j + 3);
                }
            }
            return ports;
        }


        /// <summary> 
        /// set interval for com port
        /// </summary> 
        public static void SetInterval(int interval)
        {
            // Interval is the sleep in milliseconds between polls in Receive's settle loop. A
            // frame counts as complete once the byte count is unchanged after one Interval, so a
            // gap longer than Interval ends the frame.
            Interval = interval;
        }

        /// <summary> 
        /// set BACnet ip address
        /// </summary> 
        public static void SetBACnetAddress(BACNET_ADDRESS addr, string ip)
        {
            // BACnetAddr is used by Send for the private-transfer encoding. The endpoint uses the
            // current BACnetPort, so call this after the BACnet open; IPAddress.Parse throws on a
            // malformed ip.
            BACnetAddr = addr;
            endPointRemote = new IPEndPoint(IPAddress.Parse(ip), BACnetPort);
        }

        /// <summary> 
        /// To get list of active ethernet ports now
        /// </summary> 
        /// <param none></param> 
        /// <returns>List of ethernet ports</returns> 
        public static EthernetHardware[] GetEthernetHardware()
        {
            // Produces one entry for each IPv4 unicast address of each interface, with no filter
            // on interface status. An interface with two IPv4 addresses appears twice, and an
            // interface with only IPv6 addresses does not appear.
            List<EthernetHardware> result = new List<EthernetHardware>();
            NetworkInterface[] netInfs = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface netInf in netInfs)
            {
                foreach (UnicastIPAddressInformation uni in netInf.GetIPProperties().UnicastAddresses)
                {
                    if (uni.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        result.Add(new EthernetHardware(uni.Address.ToString(), netInf.Name, netInf.Description));
                    }
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// Calculate CRC on frame
        /// </summary> 
        /// <param name="buff">The buffer containing the frame received </param> 
        /// <param name="l">Lenght of the frame </param> 
        /// <returns>The crc value</returns> 
        private static ushort calcCRC(byte[] buff, int l)
        {
            // Reflected CRC-16 with polynomial 0xA001 and initial value 0xFFFF, bits taken least
            // significant first, with no final XOR. Example: with crc 0xFFFF and byte 0x01, the
            // XOR gives 0xFFFE; its low bit is 0, so the first step is a plain shift to 0x7FFF.
            ushort crc = 0xFFFF;  // Initial value.
            byte c;
            int i, j;

            // Caps the length at 2046 so the two CRC bytes that Send appends still fit in a
            // MAX_BUFF_LEN buffer.
            if (l > MAX_BUFF_LEN - 2)
                l = MAX_BUFF_LEN - 2;
            for (i = 0; i < l; i++)
            {
                c = buff[i];
                crc ^= c;
                for (j = 0; j < 8; j++)
                {
                    // If the bit shifted out is 1, the shifted value is XORed with the polynomial.
                    // For example, 0x7FFF becomes 0x3FFF ^ 0xA001 = 0x9FFE.
                    if ((crc & 0x0001) == 1)
                        crc = (ushort)((crc >> 1) ^ 0xA001);
                    else
                        crc >>= 1;
                }
            }
            // Send stores the result low byte first, and Receive compares the two bytes in the
            // same order.
            return crc;
        }

        /// <summary> 
        /// This function detect the port by sending a request frame
        /// it verify also that the serial speed used is correct and the medium is
        /// ok.
        /// </summary> 
        /// <param name="lowSpeed">To detect on port at lower speed </param> 
        /// <returns>The port name</returns>
        private static string comDetect(bool lowSpeed)
        {
            // The scan starts at i = -1 when LastSerialPort names a COM port, so the port that
            // answered last time is probed first; it can be probed again when the loop reaches it
            // in the list.
            try
            {
                string[] com = GetAvailablePorts();
                string name;

                int i = 0;
                if (Configuration.Current.LastSerialPort.Contains("COM"))
                    i = -1; //port used last time

                for (; i < com.Length; i++)
                {
                    if (i < 0)
                        name = Configuration.Current.LastSerialPort;
                    else
                        name = com[i];
               	
                    //try to open port                    
                    bool result = false;
                    try
                    {
                        // lowSpeed forces 9600 baud. Otherwise SerialSpeed indexes
                        // BoudrateConst.Boudrate, e.g. index 9 gives 115200. An exception from
                        // open only skips this port, so the scan goes on.
                        if (lowSpeed)
                            result = open(name, 9600, Configuration.Current.SerialTimeout);
                        else
                            result = open(name, BoudrateConst.Boudrate[(int)Configuration.Current.SerialSpeed], Configuration.Current.SerialTimeout);
                    }
                    catch (Exception)
                    {
                        //do nothing 
                    }
                    if (result)
                    {
                        //serial port opened ok, we try to send a request to detect the port
                        byte[] prepBuff = new Byte[MAX_BUFF_LEN];
          
                        // The probe is the device address followed by function byte 0x11. Send
                        // appends the CRC, so four bytes go out.
                        prepBuff[0] = Configuration.Current.DeviceAddr;
                        prepBuff[1] = (byte)0x11;

                        int len = 0;
                        
                        try
                        {
                            // Only serial mode is open here, so invokeId 0 does not affect the
                            // frame.
                            Send(prepBuff, 2, 0);
                            len = Receive(ref prepBuff, 0);
                        }
                        catch (Exception)
                        {
                            len = 0;
                        }

                        // The port is closed whether or not the probe succeeded; ComOpen opens the
                        // detected port again.
                        Close();
                        // Receive has already removed the two CRC bytes, so 18 means a 20-byte
                        // frame whose CRC matched. An error reply, empty reply or CRC failure
                        // moves the scan to the next port.
                        if (len == 18 && prepBuff[1] < 0x80) //we have a response and this is not an error response
                        {
                            // The found port is saved to Communication.cnf, relative to the
                            // current directory. A write failure propagates out of comDetect.
                            Configuration.Current.LastSerialPort = name;
                            Configuration.writeConfiguration("Communication.cnf");                           
                            return name;  //serial port detected
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            // null means no port answered; ComOpen then returns false.
            return null; //serial port not detected
        }

        /// <summary> 
        /// To open port base on current configuration by the user
        ///  </summary> 
        /// <param name="lowSpeed">To open with 9600 bauds only (for auto-detection) </param> 
        /// <returns>true if all is ok</returns> 
        public static bool ComOpen(bool lowSpeed)
        {
            // The default poll interval is 50 ms. Only the full-speed serial branch replaces it,
            // with SerialInterval.
            SetInterval(50);
            bool res = false;
            // Any port name containing "USB" becomes exactly "USB", the value that open, Send and
            // Receive test to use the FTD2XX calls.
            string port = Configuration.Current.SerialPort;
            if (port.Contains("USB"))  //take care about USB port unknown by win32
                port = "USB";
            try
            {
                switch (Configuration.Current.ComMode)
                {
                    case ComModeType.Serial:
                        // "COMx" asks for auto-detection. comDetect closes the port it finds, so
                        // the port is opened again below with the same speed choice.
                        if (port.Contains("COMx"))  //auto-detect com
                        {
                            port = comDetect(lowSpeed);
                            // When no port answers, ComOpen returns false instead of throwing.
                            if (port == null) //not found
                                return false;
                        }
                        if (lowSpeed)
                            res = open(port, 9600, Configuration.Current.SerialTimeout);
                        else
                        {
                            res = open(port, BoudrateConst.Boudrate[(int)Configuration.Current.SerialSpeed], Configuration.Current.SerialTimeout);
                            SetInterval(Configuration.Current.SerialInterval); //delay between response
                        }
                        break;

                    case ComModeType.TCPUDP:
                        // All TCP/UDP settings come from the configuration. In server mode this
                        // call can block for up to 5 s waiting for a client.
                        res = open(Configuration.Current.TcpUdpMode, Configuration.Current.LocalAddr, Configuration.Current.RemoteAddr, Configuration.Current.TcpUdpPort,
                             Configuration.Current.TcpUdpTimeout, Configuration.Current.Encapsulation);
                        break;

                    case ComModeType.BACnetIP:
                        // The BACnet open runs first so that BACnetPort is set before
                        // SetBACnetAddress builds the endpoint.
                        res = open(Configuration.Current.LocalAddr, Configuration.Current.BACnetPort, Configuration.Current.BACnetTimeout);
                        if (Configuration.Current.Devices != null)
                        {
                            foreach (DeviceCom d in Configuration.Current.Devices)
                            {
                                // The first Marked device becomes the target. If no device is
                                // marked, or Devices is null, BACnetAddr and endPointRemote keep
                                // whatever they held before.
                                if (d.Marked)  //only use the marked device
                                {
                                    SetBACnetAddress(d.Address, d.IP);
                                    break;
                                }
                            }
                        }
                        break;
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            // If ComMode matches none of the cases, res stays false.
            return res;
        }


        /// <summary> 
        /// To open serial port
        /// </summary> 
        /// <param name="port">port name COM port or USB</param> 
        /// <param name="boudrate">boudrate to use</param> 
        /// <param name="timeout">timeout to use for serial</param> 
        /// <returns>true if serial port opened</returns> 
        private static bool open(String port, UInt32 boudrate, int timeout)
        {
            // Mode, port name and timeout are recorded before Close and before the open attempt,
            // so they are set even when the open fails.
            comMode = ComModeType.Serial;
            Port = port;
            Delay = timeout;
            try
            {            
                //close port already opened
                Close();
                if (Port == "USB")
                {
                    // FTD2XX device index 0 is opened. A non-OK status returns false; the baud
                    // rate is then set and the format is set to 8 data bits, one stop bit, no
                    // parity.
                    if ((int)FT_Open(0, ref ftdidevice) != (int)FT_STATUS.FT_OK)
                        return false;
                    FT_SetBaudRate(ftdidevice, boudrate);
                    FT_SetDataCharacteristics(ftdidevice, FT_BITS_8, FT_STOP_BITS_1, FT_PARITY_NONE);
                }
                else
                {
                    // The SerialPort constructor does not open the port. Open below throws for a
                    // missing or busy port, and the exception is rethrown to the caller.
                    IOPort = new SerialPort(Port, (int)boudrate, Parity.None, 8, StopBits.One);
                    if (IOPort == null)
                        return false;
                    // Delay bounds each blocking read and write on the port, in milliseconds.
                    IOPort.ReadTimeout = Delay;
                    IOPort.WriteTimeout = Delay;
                    IOPort.Open();
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            return true;
        }

        /// <summary> 
        /// To open tcpudp mode
        /// </summary> 
        /// <param name="tcpudpM">tcpudp mode</param> 
        /// <param name="localAddr">Local machine address</param> 
        /// <param name="remoteAddr">Remote device address</param> 
        /// <param name="IPport">IP port</param> 
        /// <param name="timeout">timeout to use</param> 
        /// <returns>true if tcpudp port opened</returns> 
        private static bool open(TCPUDPModeType tcpudpM, string localAddr, string remoteAddr, int IPport, int timeout, bool encaps)
        {
            comMode = ComModeType.TCPUDP;
            encapsulation = encaps;
            Delay = timeout;
            tcpudpMode = tcpudpM;
            
            try
            {
                //close port already opened
                Close();
                // Each branch fills only the fields its mode uses: socket and myList for the
                // server, tcpClient for the client, socket and endPointRemote for UDP.
                switch (tcpudpMode)
                {
                    case TCPUDPModeType.TCP_Server:  
                        // Listens on localAddr:IPport and polls Pending for up to 5000 ms. If no
                        // client arrives, socket is null and Send or Receive try to accept later.
                        myList = new TcpListener(IPAddress.Parse(localAddr), IPport);
                        myList.Start();
                        //waiting connection at most 5 seconds
                        int t=System.Environment.TickCount;
                        while (!myList.Pending() && System.Environment.TickCount-t < 5000);
                        // The method still returns true when no client connected.
                        if( myList.Pending() )
                            socket = myList.AcceptSocket();
                        else
                            socket = null;
                        break;
                    case TCPUDPModeType.TCP_Client:
                        // Connects to the first IPv4 address resolved for remoteAddr and allows
                        // 3000 ms. On timeout the client is closed and a TimeoutException reaches
                        // the caller.
                        tcpClient = new TcpClient();
                        //delay for send receive
                        tcpClient.ReceiveTimeout = Delay;
                        tcpClient.SendTimeout = Delay;
                        //3 second out max at connection
                        IAsyncResult asynchronousResult = tcpClient.BeginConnect(Array.Find(Dns.GetHostAddresses(remoteAddr), a => a.AddressFamily == AddressFamily.InterNetwork), IPport, null, null);
                        if (!asynchronousResult.AsyncWaitHandle.WaitOne(3000, false))  //3 seconds out
                        {
                            tcpClient.Close();
                            throw new TimeoutException();
                        }
		                // EndConnect throws if the connection attempt failed, so a refused
		                // connection also surfaces as an exception.
		                tcpClient.EndConnect(asynchronousResult);
                        break;
                    case TCPUDPModeType.UDP:
                        // Binds to localAddr on the same port number used for the remote side.
                        // endPointRemote starts as the first IPv4 address of remoteAddr; Receive's
                        // ReceiveFrom later replaces it with the sender of the last datagram.
                        socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                        socket.Bind(new IPEndPoint(IPAddress.Parse(localAddr), IPport));
                        endPointRemote = new IPEndPoint(Array.Find(Dns.GetHostAddresses(remoteAddr), a => a.AddressFamily == AddressFamily.InterNetwork), IPport);
                        socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, Delay);
                        socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, Delay);
                        break;
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            return true;
        }


        /// <summary> 
        /// To open bacnet ip mode
        /// </summary> 
        /// <param name="localAddr">the ip local address</param> 
        /// <param name="port">IP port</param> 
        /// <param name="timeout">timeout to use</param> 
        /// <returns>true if bacnet on ip port ok</returns> 
        private static bool open(string localAddr, int port, int timeout)
        {
            // BACnet mode always uses a 50 ms poll interval.
            SetInterval(50);
            comMode = ComModeType.BACnetIP;
            BACnetPort = port;
            Delay = timeout;
            try
            {
                //close port already opened
                Close();
                // A UDP socket bound to localAddr:BACnetPort with Delay as its timeouts. The
                // broadcast option must be set before SendTo can target a broadcast address.
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                socket.Bind(new IPEndPoint(IPAddress.Parse(localAddr), BACnetPort));
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, Delay);
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, Delay);                
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
            }
            catch (Exception e)
            {
                throw e;
            }
            return true;
        }

        /// <summary> 
        /// To close the platform port 
        ///  </summary> 
        /// <param none></param> 
        /// <returns>none</returns> 
        public static void Close()
        {
            try
            {
                // A zero ftdidevice means no FTD2XX handle is open. Resetting it to zero makes a
                // repeated Close skip this step.
                if (ftdidevice != 0)
                {
                    FT_Close(ftdidevice);
                    ftdidevice = 0;
                }
                // socket, myList and tcpClient are closed, but the fields keep their references
                // after closing.
                if (socket != null)
                {
                    socket.Close();
                }

                if (myList != null)
                {
                    myList.Stop();
                }
                if (tcpClient != null)
                {
                    tcpClient.Close();
                }

                // Both buffers are discarded, then the thread sleeps for twice the larger of the
                // read and write timeouts before closing the port. With both timeouts at 1000 ms,
                // Close blocks for about 2 s.
                if (IOPort != null)
                {
                    if (IOPort.IsOpen)
                    {
                        IOPort.DiscardInBuffer();
                        IOPort.DiscardOutBuffer();
                        Thread.Sleep(Math.Max(IOPort.ReadTimeout * 2, IOPort.WriteTimeout * 2));
                        if (IOPort.IsOpen)
                            IOPort.Close();
                    }
                }
            }
            catch (Exception)
            {
                // Close does not propagate exceptions. A failing step only skips the steps after
                // it.
                return;
            }
        }



        /// <summary> 
        /// To receive data from port
        /// </summary> 
        /// <param name="buff">The buffer for data received</param> 
        /// <param name="invokeID">the invoke ID requested</param> 
        /// <returns>Return number of byte received or negative if error</returns> 
        public static int Receive(ref byte[] buff, byte invokeId)
        {
            // oldbyte and currbyte form the settle check: reading ends when two counts taken one
            // Interval apart are equal.
            UInt32 oldbyte = 0;
            UInt32 currbyte = 0;
            UInt32 recu = 0;


            // t1 starts one Delay window for the whole call. A TCP-server accept restarts it.
            int t1 = System.Environment.TickCount;
            try
            {
                switch (comMode)
                {
                    case ComModeType.Serial:
                        if (Port.Equals("USB"))
                        {
                            UInt32 dw = 0;

                            do
                            {
                                // The first loop polls for up to Delay ms for any byte to arrive.
                                // The second loop sleeps Interval between readings until the count
                                // stops growing; for example, counts of 10, 18, 18 end with 18.
                                FT_GetStatus(ftdidevice, ref currbyte, ref dw, ref dw);
                            } while (currbyte == 0 && System.Environment.TickCount - t1 < Delay);

                            if (currbyte == 0)   //no data available after Delay ms
                                return 0;

                            do
                            {
                                oldbyte = currbyte;
                                Thread.Sleep(Interval);
                                FT_GetStatus(ftdidevice, ref currbyte, ref dw, ref dw);
                            } while (currbyte != oldbyte);

                            // The read is capped at MAX_BUFF_LEN; any bytes beyond that stay
                            // queued for the next Receive.
                            if (currbyte > MAX_BUFF_LEN)
                                currbyte = MAX_BUFF_LEN;

                            // The length used below is currbyte, the count measured before the
                            // read.
                            FT_Read(ftdidevice, buff, currbyte, ref recu);
                        }
                        else
                        {
                            int c;
                            do
                            {
                                // Same two loops as the USB branch, using IOPort.BytesToRead as
                                // the count.
                                c = IOPort.BytesToRead;
                                currbyte = (UInt32)c;
                            } while (c == 0 && System.Environment.TickCount - t1 < Delay);

                            if (currbyte == 0)   //no data available after Delay ms
                                return 0;

                            do
                            {
                                oldbyte = currbyte;
                                Thread.Sleep(Interval);
                                currbyte = (UInt32)IOPort.BytesToRead;
                            } while (currbyte != oldbyte);

                            if (currbyte > MAX_BUFF_LEN)
                                currbyte = MAX_BUFF_LEN;

                            IOPort.Read(buff, 0, (int)currbyte);
                        }
                        break;

                    // The outer loop reads until the frame id matches invokeId or Delay expires.
                    // With encapsulation currId is set to invokeId, so a single read ends the
                    // loop.
                    case ComModeType.TCPUDP:
                        byte currId;
                        do
                        {
                            switch (tcpudpMode)
                            {
                                case TCPUDPModeType.TCP_Server:
                                    // With no client yet, it waits for the rest of Delay for one.
                                    // On accept it restarts t1, so the read gets a full Delay of
                                    // its own.
                                    if (socket == null)
                                    {
                                        while (!myList.Pending() && System.Environment.TickCount - t1 < Delay);
                                        if (myList.Pending())
                                        {
                                            socket = myList.AcceptSocket();
                                            t1 = System.Environment.TickCount;
                                        }
                                    }
                                    if (socket != null)
                                    {
                                        do
                                        {
                                            currbyte = (UInt32)socket.Available;
                                        } while (currbyte == 0 && System.Environment.TickCount - t1 < Delay);

                                        if (currbyte == 0)  //no data available after Delay ms
                                            return 0;

                                        do
                                        {
                                            oldbyte = currbyte;
                                            Thread.Sleep(Interval);
                                            currbyte = (UInt32)socket.Available;
                                        } while (currbyte != oldbyte);

                                        if (currbyte > MAX_BUFF_LEN)
                                            currbyte = MAX_BUFF_LEN;

                                        // Reads the settled count, capped at MAX_BUFF_LEN, from
                                        // the accepted connection.
                                        socket.Receive(buff, (int)currbyte, SocketFlags.None);
                                    }
                                    else
                                        return 0;
                                    break;

                                case TCPUDPModeType.TCP_Client:
                                    if (tcpClient != null)
                                    {
                                        // The client branch has no settle loop: once data is
                                        // available, a single Read takes what the stream returns,
                                        // up to buff.Length bytes.
                                        NetworkStream stream = tcpClient.GetStream();
                                        while (!stream.DataAvailable && System.Environment.TickCount - t1 < Delay);
                                        if (!stream.DataAvailable)
                                            return 0;

                                        stream.ReadTimeout = Delay;
                                        currbyte = (UInt32)(stream.Read(buff, 0, buff.Length));
                                    }
                                    else
                                        return 0;
                                    break;

                                case TCPUDPModeType.UDP:
                                    if (socket != null)
                                    {
                                        // There is no sleep here. Because && binds tighter than
                                        // ||, polling continues while the count keeps changing, or
                                        // while it is still zero and Delay has not passed.
                                        do
                                        {
                                            oldbyte = currbyte;
                                            currbyte = (UInt32)socket.Available;
                                        } while (oldbyte != currbyte || currbyte == 0 && System.Environment.TickCount - t1 < Delay);
                                        if (currbyte == 0)
                                            return 0;

                                        // ReceiveFrom takes one datagram and overwrites
                                        // endPointRemote with its sender, which Send in UDP mode
                                        // then targets.
                                        currbyte = (UInt32)socket.ReceiveFrom(buff, ref endPointRemote);
                                    }
                                    else
                                        return 0;
                                    break;
                            }

                            // Without encapsulation, byte 1 holds the id that Send wrote into the
                            // header. A frame with another id is dropped and the loop reads again
                            // within the same Delay window.
                            currId = invokeId;
                            if (!encapsulation && currbyte > 0) //we decode header
                                currId = buff[1];

                        } while (currId != invokeId && System.Environment.TickCount - t1 < Delay); //we wait for the good response

                        if (!encapsulation)
                        {
                            // Header check: bytes 2-3 are zero and bytes 4-5 give a big-endian
                            // length equal to the received count minus 6. For example, 10 bytes
                            // with buff[4]=0 and buff[5]=4 pass, the payload moves down to index
                            // 0, and 4 is returned. No CRC is checked here, since Send sends none
                            // in this mode.
                            if (currbyte > 7 && buff[2] == 0 && buff[3] == 0 && currbyte - 6 == buff[4] * 256 + buff[5])
                            {
                                for (int i = 0; i < currbyte - 6; i++)
                                    buff[i] = buff[i + 6];
                                return (int)currbyte - 6;
                            }
                            else
                                return 0; //no valid information
                        }
                        // Encapsulated TCP/UDP frames continue to the CRC check below.
                        break;


                    case ComModeType.BACnetIP:
                        if (socket != null)
                        {
                            // Waits until two successive Available readings match. It then reads
                            // one datagram of at most 1500 bytes and passes it to
                            // DecodePrivateTransfer, which writes the frame into buff, the id into
                            // f, and returns the length that becomes currbyte.
                            while (true)
                            {
                                oldbyte = currbyte;
                                currbyte = (UInt32)socket.Available;
                                if (oldbyte == currbyte)
                                {
                                    if (currbyte == 0 && System.Environment.TickCount - t1 < Delay)
                                        continue;
                                    if (currbyte == 0)
                                    {
                                        return 0;
                                    }
                                    byte[] buffudp = new Byte[1500]; //one ethernet UDP packet
                                    EndPoint endPoint = new IPEndPoint(IPAddress.Any, 0);
                                    currbyte = (UInt32)socket.ReceiveFrom(buffudp, ref endPoint);
                                    byte f = 0;
                                    currbyte = (UInt32)BACnetPrivateTransfer.DecodePrivateTransfer(buffudp, (int)currbyte, ref buff, ref f);
                                    // A frame for another invokeId is treated as zero length, so
                                    // the loop waits for the next datagram until Delay expires.
                                    if (f != invokeId)
                                        currbyte = 0; //not same invokeId wait for other package

                                    if (currbyte != 0)
                                        break;
                                    if (System.Environment.TickCount - t1 >= Delay)
                                        break;
                                }
                            }
                        }
                        else
                            return 0;
                     break;
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            
 

            // This CRC check covers serial, encapsulated TCP/UDP and BACnet frames. The last two
            // bytes are the CRC, low byte first. A match returns the length without them (20
            // received gives 18); a mismatch returns the received count negated.
            if (currbyte > 2 && currbyte <= MAX_BUFF_LEN)
            {
                //we check CRC
                ushort cal_crc = calcCRC(buff, (int)currbyte - 2);
                byte crch, crcl;
                crcl = (byte)cal_crc;
                crch = (byte)(cal_crc >> 8);
                if (crcl != buff[currbyte - 2] || crch != buff[currbyte - 1])
                    return -(int)currbyte; //checksum error
                return (int)currbyte - 2;
            }
            // Counts of 1 or 2, or above MAX_BUFF_LEN, come back negated; a count of 0 stays 0.
            return -(int)currbyte; //we return number of char received
        }


 
        /// <summary> 
        /// To receive data from port
        /// </summary> 
        /// <param name="buff">The buffer for data received</param> 
        /// <param name="invokeID">the invoke ID received</param> 
        /// <returns>Return number of byte received or negative if error</returns> 
        public static int Receive(ref byte[] buff, ref byte invokeId)
        {
            // Handles each transport like the other Receive, but takes the first frame that
            // arrives and reports its id through invokeId instead of waiting for a given id.
            // Exceptions give 0 instead of propagating.
            UInt32 oldbyte = 0;
            UInt32 currbyte = 0;
            UInt32 recu = 0;


            int t1 = System.Environment.TickCount;
            try
            {
                switch (comMode)
                {
                    case ComModeType.Serial:
                        if (Port.Equals("USB"))
                        {
                            UInt32 dw = 0;

                            do
                            {
                                // Same wait-then-settle polling as the other Receive: up to Delay
                                // ms for a first byte, then one Interval between readings until
                                // the count is stable.
                                FT_GetStatus(ftdidevice, ref currbyte, ref dw, ref dw);
                            } while (currbyte == 0 && System.Environment.TickCount - t1 < Delay);

                            if (currbyte == 0)   //no data available after Delay ms
                                return 0;

                            do
                            {
                                oldbyte = currbyte;
                                Thread.Sleep(Interval);
                                FT_GetStatus(ftdidevice, ref currbyte, ref dw, ref dw);
                            } while (currbyte != oldbyte);

                            if (currbyte > MAX_BUFF_LEN)
                                currbyte = MAX_BUFF_LEN;

                            FT_Read(ftdidevice, buff, currbyte, ref recu);
                        }
                        else
                        {
                            int c;
                            do
                            {
                                c = IOPort.BytesToRead;
                                currbyte = (UInt32)c;
                            } while (c == 0 && System.Environment.TickCount - t1 < Delay);

                            if (currbyte == 0)   //no data available after Delay ms
                                return 0;

                            do
                            {
                                oldbyte = currbyte;
                                Thread.Sleep(Interval);
                                currbyte = (UInt32)IOPort.BytesToRead;
                            } while (currbyte != oldbyte);

                            if (currbyte > MAX_BUFF_LEN)
                                currbyte = MAX_BUFF_LEN;

                            IOPort.Read(buff, 0, (int)currbyte);
                        }
                        break;

                    case ComModeType.TCPUDP:
                        switch (tcpudpMode)
                        {
                            case TCPUDPModeType.TCP_Server:
                                // With no client yet, it waits for one for the rest of Delay and
                                // restarts t1 after accepting.
                                if (socket == null)
                                {
                                    while (!myList.Pending() && System.Environment.TickCount - t1 < Delay);
                                    if (myList.Pending())
                                    {
                                        socket = myList.AcceptSocket();
                                        t1 = System.Environment.TickCount;
                                    }
                                }
                                if (socket != null)
                                {
                                    do
                                    {
                                        currbyte = (UInt32)socket.Available;
                                    } while (currbyte == 0 && System.Environment.TickCount - t1 < Delay);

                                    if (currbyte == 0)  //no data available after Delay ms
                                        return 0;

                                    do
                                    {
                                        oldbyte = currbyte;
                                        Thread.Sleep(Interval);
                                        currbyte = (UInt32)socket.Available;
                                    } while (currbyte != oldbyte);

                                    if (currbyte > MAX_BUFF_LEN)
                                        currbyte = MAX_BUFF_LEN;

                                    socket.Receive(buff, (int)currbyte, SocketFlags.None);
                                }
                                else
                                    return 0;
                                break;

                            case TCPUDPModeType.TCP_Client:
                                if (tcpClient != null)
                                {
                                    // One Read of up to buff.Length bytes once the stream reports
                                    // data, with no settle loop.
                                    NetworkStream stream = tcpClient.GetStream();
                                    while (!stream.DataAvailable && System.Environment.TickCount - t1 < Delay);
                                    if (!stream.DataAvailable)
                                        return 0;

                                    stream.ReadTimeout = Delay;
                                    currbyte = (UInt32)(stream.Read(buff, 0, buff.Length));
                                }
                                else
                                    return 0;
                                break;

                            case TCPUDPModeType.UDP:
                                if (socket != null)
                                {
                                    do
                                    {
                                        oldbyte = currbyte;
                                        currbyte = (UInt32)socket.Available;
                                    } while (oldbyte != currbyte || currbyte == 0 && System.Environment.TickCount - t1 < Delay); //get all packet
                                    if (currbyte == 0)
                                        return 0;

                                    // Reads one datagram and records its sender in endPointRemote
                                    // for the next Send.
                                    currbyte = (UInt32)socket.ReceiveFrom(buff, ref endPointRemote);
                                }
                                else
                                    return 0;
                                break;
                        }

                        // invokeId is replaced only when a header is present. With encapsulation,
                        // and in serial mode, it keeps the caller's value.
                        if(!encapsulation && currbyte>0) //we decode header
                            invokeId = buff[1];
                        if (!encapsulation)
                        {
                            // Same header check and shift as the other Receive; for example, 12
                            // bytes with buff[5]=6 return 6.
                            if (currbyte > 7 && buff[2] == 0 && buff[3] == 0 && currbyte - 6 == buff[4] * 256 + buff[5])
                            {
                                for (int i = 0; i < currbyte - 6; i++)
                                    buff[i] = buff[i + 6];
                                return (int)currbyte - 6;
                            }
                            else
                                return 0;
                        }
                        break;


                    case ComModeType.BACnetIP:
                        if (socket != null)
                        {
                            while (true)
                            {
                                oldbyte = currbyte;
                                currbyte = (UInt32)socket.Available;
                                if (oldbyte == currbyte)
                                {
                                    if (currbyte == 0 && System.Environment.TickCount - t1 < Delay)
                                        continue;
                                    if (currbyte == 0)
                                    {
                                        return 0;
                                    }
                                    byte[] buffudp = new Byte[1500]; //one ethernet UDP packet
                                    EndPoint endPoint = new IPEndPoint(IPAddress.Any, 0);
                                    currbyte = (UInt32)socket.ReceiveFrom(buffudp, ref endPoint);
                                    // The decoded id goes straight into invokeId, so no datagram
                                    // is skipped for its id; only a zero decoded length keeps the
                                    // loop waiting.
                                    currbyte = (UInt32)BACnetPrivateTransfer.DecodePrivateTransfer(buffudp, (int)currbyte, ref buff, ref invokeId);
                                    if (currbyte != 0)
                                        break;
                                    if (System.Environment.TickCount - t1 >= Delay)
                                        break;
                                }
                            }
                        }
                        else
                            return 0;
                        break;
                }
            }
            catch (Exception)
            {
                // Errors, including socket or stream timeouts, are reported as 0, the same as no
                // data.
                return 0;
            }


            // Same CRC rule as the other Receive: a match returns the length without the two CRC
            // bytes, and a mismatch returns the received count negated.
            if (currbyte > 2 && currbyte <= MAX_BUFF_LEN)
            {
                //we check CRC
                ushort cal_crc = calcCRC(buff, (int)currbyte - 2);
                byte crch, crcl;
                crcl = (byte)cal_crc;
                crch = (byte)(cal_crc >> 8);
                if (crcl != buff[currbyte - 2] || crch != buff[currbyte - 1])
                    return -(int)currbyte; //checksum error
                return (int)currbyte - 2;
            }
            return -(int)currbyte; //we return number of char received
        }

        /// <summary> 
        /// To send data from port
        /// </summary> 
        /// <param name="buff">The buffer for data to send</param> 
        /// <param name="l">Length of data to send</param> 
        /// <returns>None</returns> 
        public static void Send(byte[] buff, int l, byte invokeId)
        {
            // Writes the CRC into buff[l] and buff[l+1], low byte first, so buff must hold l+2
            // bytes; l then includes them. With l = 2, as in comDetect, 4 bytes are sent.
            ushort crc = calcCRC(buff, l);
            buff[l++] = (byte)crc;
            buff[l++] = (byte)(crc >> 8);

 
            try
            {

                switch (comMode)
                {
                    case ComModeType.Serial:
                        // Serial and USB send the payload plus CRC as written.
                        if (Port.Equals("USB"))
                        {
                            UInt32 diskard = 0;
                            FT_Write(ftdidevice, buff, (uint)l, ref diskard);
                        }
                        else
                        {
                            IOPort.Write(buff, 0, (int)l);
                        }
                        break;

                    case ComModeType.TCPUDP:
                        if (!encapsulation)
                        {
                            // Without encapsulation the CRC is dropped again and a six-byte header
                            // is put in front: 0, invokeId, 0, 0, length high, length low. For
                            // example, l = 2 becomes an 8-byte frame with buffsend[5] = 2. The new
                            // array has buff.Length bytes, so buff must hold l + 6 bytes.
                            l -= 2;
                            byte[] buffsend = new Byte[buff.Length];
                            for (int i = l - 1; i >= 0; i--)
                                buffsend[i + 6] = buff[i];
                            buffsend[0] = 0;
                            buffsend[1] = invokeId;
                            buffsend[2] = 0;
                            buffsend[3] = 0;
                            buffsend[4] = (byte)(l >> 8);
                            buffsend[5] = (byte)l;
                            buff = buffsend;
                            l = l + 6;
                        }
                        switch (tcpudpMode)
                        {
                            case TCPUDPModeType.TCP_Server:
                                // If no client has connected yet, it waits up to Delay for one. If
                                // none arrives, the frame is not sent and no error is raised.
                                if (socket == null)  //not open yet
                                {
                                    int t1 = System.Environment.TickCount;
                                    while (!myList.Pending() && System.Environment.TickCount - t1 < Delay);
                                    if (myList.Pending())
                                    {
                                        socket = myList.AcceptSocket();
                                    }
                                }

                                if (socket != null)
                                {
                                    socket.Send(buff, (int)l, SocketFlags.None);
                                }
                                break;

                            case TCPUDPModeType.TCP_Client:
                                if (tcpClient != null)
                                {
                                    NetworkStream stream = tcpClient.GetStream();
                                    // Delay bounds the blocking write on the client stream.
                                    stream.WriteTimeout = Delay;
                                    stream.Write(buff, 0, (int)l);
                                }
                                break;

                            case TCPUDPModeType.UDP:
                                if (socket != null)
                                {
                                    // Goes to endPointRemote, which is set at open or by the last
                                    // datagram received.
                                    socket.SendTo(buff, (int)l, SocketFlags.None, endPointRemote);
                                }
                                break;
                        }
                        break;

                    case ComModeType.BACnetIP:
                        byte[] buffsend2 = new Byte[1500];

                        // The CRC-bearing frame is wrapped with BACnetAddr and invokeId into a
                        // 1500-byte buffer, and l becomes the encoded length. It is sent to the
                        // endpoint set by SetBACnetAddress.
                        l = BACnetPrivateTransfer.EncodePrivateTransfer(BACnetAddr, buff, l, invokeId, ref buffsend2);

                        if (socket != null)
                        {
                            socket.SendTo(buffsend2, (int)l, SocketFlags.None, endPointRemote);
                        }
                        break;
                }
            }
            catch (Exception e)
            {
                throw e;
            }

        }


        /// <summary> 
        /// To send BACnet Asynchronous message on bacnet ip
        /// </summary> 
        /// <param name="ip">The ip to send</param> 
        /// <param name="BIPbuff">The BACnet pdu buffer</param> 
        /// <param name="lb">Length of pdu</param> 
        /// <returns>None</returns> 
        public static void BACnetSendPDU(string ip, byte[] BIPbuff, int lb)
        {
            // Sends a raw PDU, with no CRC or wrapping, to ip on BACnetPort. Parse is outside the
            // try, so a malformed ip throws, while socket errors are swallowed.
            EndPoint endPoint = new IPEndPoint(IPAddress.Parse(ip), BACnetPort);
 
            try
            {

                if (socket != null)
                {
                    // Nothing is sent when no socket is open.
                    socket.SendTo(BIPbuff, (int)lb, SocketFlags.None, endPoint);
                }
            }
            catch (Exception)
            {
                return;
            }
        }

        /// <summary> 
        /// To receive BACnet asynchronous message on bacnet ip
        /// </summary> 
        /// <param name="BIPbuff">The BACnet pdu buffer</param> 
        /// <param name="ip">the remote ip</param> 
        /// <returns>Length of pdu</returns> 
        public static int BACnetReceivePDU(ref byte[] BIPbuff, ref string ip)
        {
            // Reads datagrams and skips those whose source address equals the socket's local
            // address, such as its own broadcasts, until another sender's datagram arrives or
            // Delay passes. After Delay, the last datagram is returned even if it came from the
            // local address.
            EndPoint endPoint = new IPEndPoint(IPAddress.Any, BACnetPort);
            int result = 0;
    
            try
            {
                int t1 = System.Environment.TickCount;
                do
                {
                    result = socket.ReceiveFrom(BIPbuff, ref endPoint);
                    ip = ((IPEndPoint)endPoint).Address.ToString();
                } while (result > 0 && ((IPEndPoint)socket.LocalEndPoint).Address.Equals(((IPEndPoint)endPoint).Address)
                            && (System.Environment.TickCount - t1) < Delay);
            }
            catch (Exception)
            {
                // A null socket, or a ReceiveFrom that hits the socket timeout, gives 0.
                result = 0;
            }

            return result;

        }

        
        /// <summary> 
        /// To get current communication mode
        /// </summary> 
        /// <param none></param> 
        /// <returns>Return the communication mode</returns> 
        public static ComModeType ComMode
        {
            get
            {
                // Returns the mode from the last open overload, which is set even if that open
                // failed.
                return comMode;
            }
        }
    }
}
