namespace Communication
{
	using System;
	using System.Net.Sockets;
	using System.Collections;


	//------------------------------------------------
	//------------------------------------------------
	[Serializable]
	public class CurrentConfiguration
	{
		public ComModeType ComMode				= ComModeType.Serial;
		public string      SerialPort			= "COMx (autodetect)";
		public string      LastSerialPort		= "";//for COMx (autodetect) mode

		public Byte        SerialSpeed          = 9;
		public int         SerialTimeout        = 300;
		public int         SerialInterval       = 5;

		public byte        DeviceAddr           = 0x01;

		public TCPUDPModeType  TcpUdpMode		= TCPUDPModeType.TCP_Client;
		public bool            Encapsulation    = true;

		public string      LocalAddr            = "192.168.0.1";
		public string      RemoteAddr           = "192.168.0.8";
		public int         TcpUdpPort           = 502;
		public int         TcpUdpTimeout        = 2000;

		public int         BACnetPort			= 47808;
		public string[]    BroadcastIPs			= {"255.255.255.255"};
		public int         BACnetTimeout		= 5000;

		public DeviceCom[]     Devices          = default;

		//site tab
		public bool        ShowPassSigns        = false;
		public bool        SoftPassProt         = false;
		public string      SoftPassword         = "";
	}

	public class BACnetTSM 
	{
		// In this class will be orga-   
		// nized managment of all going BACnetTSM
		// messages to controllers. 
		//

		static ArrayList TSM_List = new ArrayList();

		static TSM_Data findTSM(Byte invoke_id)
		{
			foreach (TSM_Data t in TSM_List)
			{
				if ( t.invoke_id == invoke_id )
					return t;
			}
			return null;
		}

		static void updateTSM() {
			int now = Environment.TickCount;
			ArrayList removeList = new ArrayList();
			foreach (TSM_Data t in TSM_List)
			{
				// Transactions idle for more than 10 s are discarded. Int subtraction keeps the
				// difference right across a TickCount wrap.
				if ( (now-t.lastTime) > 10000 )
					removeList.Add(t);
			}
			foreach (TSM_Data t in removeList)
			{
				TSM_List.Remove(t);
			}
		}

		// For use in class bacnet() in SendPDUBIP. It will receive an BACnet DSP PDU and
		// output it in BIPbuff.
		public static int BACnetReceiveSegmentedPDU(ref Byte[] BIPbuff,ref String ip)
		{
			// Returns the frame length, 0 if the frame is dropped, or -1 if a segment was consumed
			// and nothing is ready yet.
			updateTSM();
			// Get incoming buffer from network
			Byte[] buff = new Byte[1500];
			int len = Connection.BACnetReceivePDU(ref buff, ref ip);
			// Only BACnet/IP unicast frames with NPDU version 1 are handled.
			if (buff[0] != 0x81 || buff[1] != 0x0A || buff[4] != 0x01)
				return 0;
			// Big-endian BVLC length, e.g. 0x01, 0x2C gives 300.
			var PDU_Len = (buff[2] << 8) | (buff[3] );
			BACnet.BACNET_ADDRESS destination=new BACnet.BACNET_ADDRESS(),source= new BACnet.BACNET_ADDRESS();
			int i=5;
			unsafe
			{
				fixed(byte *pBuff=buff) 
				{
					i+=BACnet.BACNET_ADDRESS.DecodeAddress(&pBuff[i],ref destination,ref source); // decode destination phase
				}
			}
			if (i >= len)
				return 0;
			// Anything but a complex ACK is passed on as it is
			if ((buff[i] & 0xF0)	!= 0x30)
			{
				Array.Copy(buff, BIPbuff, len);
				return len; // if this is not a complex ACK just return it in BIPbuff
			}
			// check if packet have buffer maybe this is not segmented message :)
			if (i >= PDU_Len-1)
				return 0;
			var pdu_type = buff[i];
			if ((pdu_type & 0x08) != 0)
			{
				// seg msg
				// Get needed params
				i++;
				Byte invoke_id = buff[i];
	
				TSM_Data tsmData = findTSM(invoke_id);
				i++;
				if (i + 2 >= len)
					return 0;
				Byte sequense_number = buff[i];
				Byte window_size	 = buff[i+1];

				if (tsmData == null)
				{
					if (sequense_number == 0)
					{
						// First segment came, prepare for receiving
						tsmData = new TSM_Data(invoke_id);
						TSM_List.Add(tsmData);

						Array.Copy(buff, tsmData.buff, i);
						// Clears the segmented and more-follows flags in the stored header, so the
						// reassembled message reads as one unsegmented complex ACK.
						tsmData.buff[i-2] = (Byte)(buff[i-2] & 0xF0);
						// Puts the service choice straight after the invoke id, dropping the
						// sequence number and window size from the stored header.
						tsmData.buff[i] = buff[i+2];

						tsmData.buffIndex = i+1; // next sequense_number
					}
					else
					{
						// A later segment with no open transaction is acknowledged but not stored.
						i = 5;
						unsafe
						{
							fixed(byte *pBuff=buff) 
							{
								i+=BACnet.BACNET_ADDRESS.EncodeAddress( &pBuff[i],source,destination,true); // encode source as destination phase
							}
						}
						buff[i++] = 0x40;
						buff[i++] = invoke_id;
						buff[i++] = sequense_number;
						buff[i++] = window_size;
						// The BVLC length becomes the size of the Segment-ACK frame just built.
						buff[2] = (Byte)(i >> 8);
						buff[3] = (Byte)(i);
						Connection.BACnetSendPDU(ip,buff,i);
						return -1;
					}
				}

				// Old or duplicate segments are acknowledged again without being appended.
				// Segments ahead of the expected one are dropped unacknowledged.
				if (sequense_number <= tsmData.nextSequence)
				{
					if (sequense_number == (tsmData.nextSequence))
					{
						// it is time to fill up tsm buffer
						i += 3;
						if (tsmData.buffIndex + (len - i) > tsmData.buff.Length)
						{
							// reassembled message would not fit, drop it
							TSM_List.Remove(tsmData);
							return 0;
						}
						Array.Copy(buff,i,tsmData.buff,tsmData.buffIndex,len-i);
						tsmData.buffIndex += len-i;
						tsmData.nextSequence++;
						tsmData.lastTime = Environment.TickCount;
					}
					i = 5;
					unsafe
					{
						fixed(byte *pBuff=buff) 
						{
							i+=BACnet.BACNET_ADDRESS.EncodeAddress
								(&pBuff[i],source,destination,true); // encode source phase
						}
					}
					buff[i++] = 0x40;
					buff[i++] = tsmData.invoke_id;
					buff[i++] = sequense_number;
					buff[i++] = window_size;
					buff[2] = (Byte)(i >> 8);
					buff[3] = (Byte)(i);
					Connection.BACnetSendPDU(ip,buff,i);
					// When the more-follows bit is clear this was the last segment.
					if ((pdu_type & 0x04) == 0)
					{
						// last segment received, return the assembled message
						TSM_List.Remove(tsmData);
						Array.Copy(tsmData.buff,BIPbuff,tsmData.buffIndex);
						// Rewrites the BVLC length to the full reassembled size, e.g. a buffIndex
						// of 0x0312 gives bytes 0x03, 0x12.
						BIPbuff[2] = (Byte)(tsmData.buffIndex >> 8);
						BIPbuff[3] = (Byte)(tsmData.buffIndex);

						return tsmData.buffIndex;
					}
					return -1;
				}
				return -1;
			}
			else
			{
				Array.Copy(buff, BIPbuff, len);
				return len;
			}
		}

		class TSM_Data
		{
			public Byte[] buff;
			public Byte   invoke_id;
			public int    buffIndex;
			public Byte   nextSequence;
			public int    lastTime;

			public TSM_Data(Byte invoke_id_)
			{
				// Caps a reassembled message at 131072 bytes.
				buff         = new Byte[131072];
				invoke_id    = invoke_id_;
				buffIndex    = 0;
				nextSequence = 0;
				lastTime     = Environment.TickCount;
			}
		}
	}

	public enum ComModeType
	{
		Serial,
		TCPUDP,
		BACnetIP,
		Local
	};

	public enum TCPUDPModeType
	{
		TCP_Server,
		TCP_Client,
		UDP
	};


}
