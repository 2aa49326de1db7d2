/*
 * Discovers BACnet devices on a background thread and reports each one to a Windows form. A Who-Is
 * request goes to every configured broadcast address, and I-Am replies are read until none arrives
 * within the configured timeout. Each discovered device is then sent a read-all-properties
 * request, taking turns, and is asked at most three times until it answers. Every decoded device
 * goes to the form's callback through Invoke on the form's thread, and the finish callback runs
 * once at the end.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using BACnet;
using BACnet.Exceptions;
using Communication;

namespace CommunicationSettings
{
    class BACnetScanner
    {
        /// <summary>
        /// These static fields hold the callbacks for the running scan and are overwritten by every
        /// call to BACnetScanDevices, so only one scan at a time has its own callbacks.
        /// </summary>
        private static System.Delegate bacNetMethod;
        private static System.Delegate bacNetFinish;
        private static Form bacNetForm;

        /// <summary>
        /// Stores the form and callbacks, then starts the scan thread and returns it without
        /// waiting; the method delegate receives one BACnetDevice argument and finishOK receives
        /// none.
        /// </summary>
        public static Thread BACnetScanDevices(Form form, Delegate method, Delegate finishOK)
        {
            bacNetForm = form;
            bacNetMethod = method;
            bacNetFinish = finishOK;

            Thread thread = new Thread(bacNetScan);
            thread.Start();

            return thread;
        }

        private static void bacNetScan()
        {
            try
            {
                // One buffer is reused for every request encoded and every packet received.
                Byte[] buffer = new Byte[1500];
                string remoteIP = null;

                //Locate All BACnet Devices
                int length = BACnetDevice.EncodeWhoIs(ref buffer, -1, -1);
                // The fallback is written back into the configuration, so later scans use it as
                // well.
                if (Configuration.Current.BroadcastIPs == null ||Configuration.Current.BroadcastIPs.Length == 0)
                {
                    Configuration.Current.BroadcastIPs = new string[1] { "255.255.255.255" };
                }
                foreach (string ip in Configuration.Current.BroadcastIPs)
                {
                    Connection.BACnetSendPDU(ip, buffer, length);
                }

                //Monitor Results
                Timer timer = new Timer(Configuration.Current.BACnetTimeout);
                BACnetDevice.Clear();

                while (true)
                {
                    remoteIP = null;
                    length = Connection.BACnetReceivePDU(ref buffer, ref remoteIP);
                    if (length <= 0)
                        break;

                    bool isIAm = false;
                    BACnetDevice iAmRequester;
                    iAmRequester = BACnetDevice.DecodeIAm(buffer, remoteIP, ref isIAm);
                    if (iAmRequester != null)
                    {
                        bacNetForm.Invoke(bacNetMethod, iAmRequester);
                        // Resetting the timer on each I-Am keeps discovery going until no device
                        // has answered for one full timeout.
                        timer.Reset();
                    }
                    
                    // The timeout is checked only after a receive returns data, because an empty
                    // receive has already ended the loop.
                    if (timer.IsElapsed)
                        break;
                }

                //Get Additional Information of All BACnet Devices
                Byte[] deviceDetailResult = new Byte[BACnetDevice.Device_Count];
                for (int i = 0; i < deviceDetailResult.Length; ++i)
                {
                    deviceDetailResult[i] = 0;
                }
                int start = 0;
                // count holds the devices asked at least once that have not answered yet.
                int count = 0;

                while (true)
                {
                    // This holds only when no device was found, because start is wrapped back to 0
                    // after each request.
                    if (start >= BACnetDevice.Device_Count)
                        break;

                    int checkedDevices = 0;
                    // Starting at start and wrapping round, this finds the next device whose
                    // counter is below 3.
                    for (; checkedDevices < BACnetDevice.Device_Count; ++checkedDevices)
                    {
                        if (deviceDetailResult[start] < 3)
                            break;

                        ++start;
                        if (start >= BACnetDevice.Device_Count)
                            start = 0;
                    }
                    if (checkedDevices >= BACnetDevice.Device_Count)
                        break;

                    BACnetDevice device = (BACnetDevice)BACnetDevice.DevicesList[start];
                    length = device.EncodeReadDeviceAllProperties(ref buffer);
                    Connection.BACnetSendPDU(device.IP, buffer, length);
                    // Only the first request to a device adds to count, so repeated requests do
                    // not count it twice.
                    if (deviceDetailResult[start] == 0)
                    {
                        ++count;
                    }
                    ++deviceDetailResult[start];

                    //Receive Response
                    remoteIP = null;
                    length = Connection.BACnetReceivePDU(ref buffer, ref remoteIP);
                    if (length > 0)
                    {
                        BACnetDevice retDev = null;
                        BACnetObject obj = null;
                        if (BACnetInvoke.GetObjectByInvoke(buffer, ref retDev, ref obj) == BACNET_COMMUNICATE.OK)
                        {
                            // A result with a device and no object is taken as the reply to the
                            // device-wide read.
                            if (retDev != null && obj == null)
                            {
                                retDev.DecodeReadDeviceAllProperties(buffer);
                                bacNetForm.Invoke(bacNetMethod, retDev);
                                if (BACnetDevice.DevicesList.Contains(retDev))
                                {
                                    deviceDetailResult[BACnetDevice.DevicesList.IndexOf(retDev)] = 3;
                                    --count;
                                }
                            }
                        }
                    }

                    // Moving on after each request makes the devices take turns instead of
                    // retrying one device three times in a row.
                    ++start;
                    if (start >= BACnetDevice.DevicesList.Count)
                        start = 0;

                    // For example, two devices that never answer get requests in the order A, B,
                    // A, B, A, B, with count staying at 2, so each wait runs its full timeout
                    // before every counter reaches 3 and the scan ends.
                    if (count > 0)
                    {
                        timer = new Timer(Configuration.Current.BACnetTimeout);
                        // Unlike discovery, an empty receive does not end this wait; only all
                        // answers arriving or the timeout does.
                        while (true)
                        {
                            remoteIP = null;
                            length = Connection.BACnetReceivePDU(ref buffer, ref remoteIP);
                            if (length > 0)
                            {
                                BACnetDevice retDev = null;
                                BACnetObject obj = null;
                                if (BACnetInvoke.GetObjectByInvoke(buffer, ref retDev, ref obj) == BACNET_COMMUNICATE.OK)
                                {
                                    if (retDev != null && obj == null)
                                    {
                                        retDev.DecodeReadDeviceAllProperties(buffer);
                                        bacNetForm.Invoke(bacNetMethod, retDev);
                                        if (BACnetDevice.DevicesList.Contains(retDev))
                                        {
                                            // As in the first receive, an answer sets the counter
                                            // to 3, so the device is not asked again.
                                            deviceDetailResult[BACnetDevice.DevicesList.IndexOf(retDev)] = 3;
                                            --count;
                                        }
                                    }
                                }
                            }

                            if (count <= 0)
                                break;

                            if (timer.IsElapsed)
                                break;
                        }
                    }
                }
            }
            catch(Exception)
            {
            }

            // The finish callback runs whether the scan completed or an exception stopped it,
            // because every exception is swallowed above. A form closed meanwhile takes none.
            try
            {
                // Invoke runs the finish callback on the form's thread and blocks until it
                // returns.
                bacNetForm.Invoke(bacNetFinish);
            }
            catch(Exception)
            {
            }
        }
    }
}
