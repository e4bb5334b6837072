/*
 * Finds, opens and drives a single serial link to a device through one SerialPort; the Bluetooth
 * socket, low-power and Ethernet interface types exist only as branches that return
 * NotImplemented, read as 0 or do nothing. SearchForInterface lists COM ports, using WMI to tell
 * Bluetooth ports apart. CheckComPorts opens each port at 115200 8N1 and probes it first with a
 * Modbus request and then with a bootloader status request, leaving interfaceState at Operating or
 * InBootloader when one answers. After that, SendData, ReceiveData and ReadByte report outcomes as
 * e_operationStatus values instead of throwing, and share one consecutive-timeout counter that
 * moves linkStatus to Lost and finally closes the port. Close resets goodPort to "None", which is
 * what makes the next SearchForInterface scan the ports again.
 */
using System;
using System.Collections.Generic;
using System.Management;
using Microsoft.Win32;   // to read Bluetooth device names from registry
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;
using CommonZALVATIAStuff;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Battery_Insider
{
    /// <summary>
    /// Holds the SerialPort, its state fields and the UI controls it flashes or relabels. isOpen
    /// and the I/O methods go by interfaceState rather than SerialPort.IsOpen, so Open, Close,
    /// CheckComPorts and SetStateOperating must keep that field in step with the port.
    /// </summary>
    public class CommunicationInterface
    {

        //
        //DEFINITIONS, VARIABLES AND CONSTRUCTOR
        //

        #region DEFINITIONS, VARIABLES AND CONSTRUCTOR


        //Enumerators
        public enum e_operationStatus { NotSet = 0, PortClosed, Success, Timeout, IOException, OtherReadException, BadCRC, BadResponse, TimeoutsCountReached, NotImplemented, NoBuffer, OperationAborted }; //Used in ALL read functions
        /// <summary>
        /// Lifecycle of the link as kept in interfaceState; isOpen treats Opened, Operating and
        /// InBootloader as open, and Close moves to Closed only from one of those three.
        /// </summary>
        public enum e_intefaceStates { NotInitialised = 0, Searching, Opened, Operating, InBootloader, Closed };
        /// <summary>
        /// Chooses the branch taken in every switch of this class; only SerialPort has working
        /// code. interfaceType starts at SerialPort, the enum's zero value.
        /// </summary>
        public enum e_interfaceType { SerialPort = 0, BluetoothSocket = 1, BluetoothLowPower = 2, EthernetSocket = 3 };
        /// <summary>
        /// Written to portCloseReason by the failure paths right after they call Close;
        /// portTimeouted tests for TimeoutCountsReached.
        /// </summary>
        public enum e_portCloseReason { Unknown = 0, TimeoutCountsReached = 1, IOException = 2, ProgramClose = 3, NoResponseWhileSearching = 4 };
        public enum e_deviceStates { Disconnected = 0, Operating = 1, InBootloader = 2 };
        /// <summary>
        /// SearchingForPeer is set for the scan, and timeouts are not counted while it holds. Up is
        /// set by a successful SearchForInterface and by every read that returns without exception.
        /// Lost is set when the consecutive timeout count equals the limit, and Down is set by
        /// Close.
        /// </summary>
        public enum e_linkStatus { Down = 0, SearchingForPeer = 1, Lost = 2, Up = 3 };
        /// <summary>
        /// Only appears as the parameter type of GetAccess.
        /// </summary>
        public enum e_tasksUsingInterface { NoTask = 0, CommunicationTask = 1, BootloaderTask = 2 };

        //Constants that cant be changed in runtime
        private const Byte AVAILABLE_PORTS = 100;
        /// <summary>
        /// Consecutive timeouts shared by SendData, ReceiveData and ReadByte. A read that returns
        /// without exception resets it, as do Open and Close; a successful send leaves it
        /// unchanged.
        /// </summary>
        UInt16 subsequentTimeoutsCount;       //subsequent timeouts
        /// <summary>
        /// Always assigned after Close has run, so the value survives the state reset inside Close.
        /// </summary>
        e_portCloseReason portCloseReason;
        public e_interfaceType interfaceType;
        public e_intefaceStates interfaceState;
        public e_deviceStates deviceState;
        /// <summary>
        /// Text boxes whose background ModbusProbe flashes on each send and on each valid reply.
        /// </summary>
        System.Windows.Controls.TextBox tBoxTx;
        System.Windows.Controls.TextBox tBoxRx;
        public e_linkStatus linkStatus;
        /// <summary>
        /// Candidate ports as (port name, number of probe rounds), filled by GetComPorts and walked
        /// by CheckComPorts.
        /// </summary>
        private List<Tuple<String, Byte>> comPortsList = new List<Tuple<string, byte>>();
        /// <summary>
        /// "None" means no device port is known. CheckComPorts sets it to the port that answered,
        /// and Close sets it back to "None".
        /// </summary>
        public String goodPort = "None";
        /// <summary>
        /// Name of the last port opened, used in log messages and copied into goodPort when a probe
        /// succeeds.
        /// </summary>
        String openPort = "";
        public static readonly object _locker = new Object();
        /// <summary>
        /// The one port object reused by every Open and Close; Open rewrites all of its settings
        /// each time.
        /// </summary>
        private SerialPort sp = new SerialPort();
        /// <summary>
        /// Only copies the control references into fields; the ref on the labels adds nothing
        /// beyond that.
        /// </summary>
        public CommunicationInterface(System.Windows.Controls.TextBox BoxTx, System.Windows.Controls.TextBox BoxRx, ref System.Windows.Controls.Label comStatus, ref System.Windows.Controls.Label onlineStatus)
        {
            tBoxTx = BoxTx;
            tBoxRx = BoxRx;
            this.lblComStatus = comStatus;
            this.lblOnlineStatus = onlineStatus;
            this.linkStatus = e_linkStatus.Down;
            // Dispatcher.CurrentDispatcher belongs to the constructing thread, so the label
            // updates posted from CheckComPorts run on that thread. Construct this object on the
            // thread that owns the labels.
            this.mainWindowDispatcher = Dispatcher.CurrentDispatcher;
        }

        //Destructor
        ~CommunicationInterface()
        {
            // Runs during finalization; Close does nothing but log when interfaceState is not one
            // of the open states.
            Close();
        }

        #endregion


        //
        // PUBLIC PROPERTIES
        //

        #region PUBLIC PROPERTIES
        public Boolean isOpen
        {
            get
            {
                // Judged from interfaceState alone, so a port that disappears keeps reading as
                // open until some call fails and runs Close.
                if ((interfaceState == e_intefaceStates.Opened) || (interfaceState == e_intefaceStates.Operating) || (interfaceState == e_intefaceStates.InBootloader))
                {
                    return true;
                }
                else
                {
                    return false;
                }

            }
        }
        public Boolean inBootloader
        {
            get
            {
                if (interfaceState == e_intefaceStates.InBootloader)
                {
                    return true;
                }
                else
                {
                    return false;
                }


            }
        }
        public Boolean isOperating
        {
            get
            {
                if (interfaceState == e_intefaceStates.Operating)
                {
                    return true;
                }
                else
                {
                    return false;
                }

            }
        }

        public Boolean isSearching
        {
            get
            {
                if (interfaceState == e_intefaceStates.Searching)
                {
                    return true;
                }
                else
                {
                    return false;
                }

            }
        }

        /// <summary>
        /// True when the last recorded close reason is TimeoutCountsReached, which the timeout
        /// paths and SetReadTimeout write.
        /// </summary>
        public Boolean portTimeouted
        {
            get
            {
                if (this.portCloseReason == e_portCloseReason.TimeoutCountsReached)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }
        /// <summary>
        /// Only the SerialPort type is backed by the port; every other type reads as 0 and ignores
        /// assignments.
        /// </summary>
        public Int32 readTimeout
        {
            get
            {
                Int32 retVal;

                switch (interfaceType)
                {

                    case e_interfaceType.SerialPort:
                        retVal = sp.ReadTimeout;
                        break;

                    case e_interfaceType.BluetoothSocket:
                        retVal = 0;
                        break;

                    case e_interfaceType.BluetoothLowPower:
                        retVal = 0;
                        break;

                    case e_interfaceType.EthernetSocket:
                        retVal = 0;
                        break;

                    default:
                        retVal = 0;
                        break;
                }

                return retVal;

            }

            set
            {

                switch (interfaceType)
                {
                    case e_interfaceType.SerialPort:

                        sp.ReadTimeout = value;
                        break;


                    case e_interfaceType.BluetoothSocket:
                        break;


                    case e_interfaceType.BluetoothLowPower:
                        break;


                    case e_interfaceType.EthernetSocket:

                        break;

                    default:

                        break;
                }


            }
        }
        /// <summary>
        /// Same pattern as readTimeout, applied to sp.WriteTimeout.
        /// </summary>
        public Int32 writeTimeout
        {
            get
            {
                Int32 retVal;

                switch (interfaceType)
                {

                    case e_interfaceType.SerialPort:
                        retVal = sp.WriteTimeout;
                        break;

                    case e_interfaceType.BluetoothSocket:
                        retVal = 0;
                        break;

                    case e_interfaceType.BluetoothLowPower:
                        retVal = 0;
                        break;

                    case e_interfaceType.EthernetSocket:
                        retVal = 0;
                        break;

                    default:
                        retVal = 0;
                        break;

                }

                return retVal;

            }

            set
            {

                switch (interfaceType)
                {
                    case e_interfaceType.SerialPort:

                        sp.WriteTimeout = value;
                        break;


                    case e_interfaceType.BluetoothSocket:
                        break;


                    case e_interfaceType.BluetoothLowPower:
                        break;


                    case e_interfaceType.EthernetSocket:

                        break;

                    default:

                        break;
                }

            }
        }

        /// <summary>
        /// Wraps the readTimeout setter. An InvalidOperationException closes the port and returns
        /// IOException; any other exception is swallowed and Success is returned.
        /// </summary>
        public e_operationStatus SetReadTimeout(Int32 timeout)
        {

            try
            {
                this.readTimeout = timeout;

            }
            catch (Exception e)
            {
                if (e is InvalidOperationException)
                {
                    Close();
                    portCloseReason = CommunicationInterface.e_portCloseReason.TimeoutCountsReached;
                    return e_operationStatus.IOException;
                }
            }

            return e_operationStatus.Success;
        }

        /// <summary>
        /// Grants access in every case; the task argument is not examined.
        /// </summary>
        public Boolean GetAccess(e_tasksUsingInterface task) //unused for now
        {
            return true;
        }

        /// <summary>
        /// Changes only the state field; the port itself is neither opened nor checked.
        /// </summary>
        public void SetStateOperating()
        {
            interfaceState = e_intefaceStates.Operating;
        }


        #endregion


        //
        // PUBLIC INTERFACE METHODS
        //

        #region PUBLIC INTERFACE METHODS

        public Boolean SearchForInterface(ref Boolean taskRunning)
        {
            // Searching keeps isOpen false until Open sets Opened. SearchingForPeer stops probe
            // timeouts from being counted.
            linkStatus = e_linkStatus.SearchingForPeer;
            interfaceState = e_intefaceStates.Searching;

            comPortsList.Clear(); //prevent COMx port to stay in list after closing
            // A port found earlier is reused without probing; only "None" triggers a scan, so a
            // second call after a success returns true at once.
            if (this.goodPort == "None")
            {
                // AVAILABLE_PORTS only sizes the scratch arrays inside GetComPorts.
                comPortsList = GetComPorts(CommunicationInterface.AVAILABLE_PORTS);

                // taskRunning is passed by reference, so clearing the caller's flag stops the scan
                // at the next check inside CheckComPorts.
                CheckComPorts(comPortsList, ref goodPort, ref taskRunning);
            }

            // goodPort is written by CheckComPorts, both through its ref argument and directly, so
            // a hit shows up here.
            if ((goodPort != null) && (goodPort != "None"))
            {
                linkStatus = e_linkStatus.Up;
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Opens the serial port at 115200 baud, 8 data bits, no parity and one stop bit, with 500
        /// ms timeouts. It also returns true when the same port is already open, and false for
        /// every non-serial type.
        /// </summary>
        private Boolean Open(String interfaceName, e_interfaceType type)
        {
            // Each open starts with a fresh timeout count.
            this.subsequentTimeoutsCount = 0;
            Boolean retVal = false;

            switch (type)
            {
                case e_interfaceType.SerialPort:

                    // If the port is already open, the same name counts as success; any other name
                    // is closed and reported as failure, so the caller moves on to its next
                    // candidate.
                    if (sp.IsOpen == false)
                    {
                        try
                        {
                            sp.PortName = interfaceName;
                            sp.BaudRate = 115200;
                            sp.DataBits = 8;
                            sp.Parity = Parity.None;
                            sp.StopBits = StopBits.One;
                            sp.ReadTimeout = 500;
                            sp.WriteTimeout = 500;

                            System.Threading.Thread.Sleep(100); //stabilizuoja kaskart prisijungimas??

                            sp.Open();

                            // openPort is the name CheckComPorts later copies into goodPort.
                            openPort = interfaceName;
                            CommonFunctions.DebugPrint(openPort + " opened successfully");
                            interfaceState = e_intefaceStates.Opened;
                            retVal = true;
                        }
                        catch (Exception exc)
                        {
                            // Every exception ends in false; only InvalidOperationException also
                            // calls Close and records IOException.
                            if (exc is InvalidOperationException)
                            {
                                Close();
                                portCloseReason = CommunicationInterface.e_portCloseReason.IOException;
                                CommonFunctions.DebugPrint("USB kabelis istrauktas");

                                retVal = false;
                            }

                            retVal = false;
                        }
                    }
                    else
                    {
                        if (interfaceName != sp.PortName)
                        {
                            sp.Close();
                            retVal = false;
                        }
                        else
                        {
                            retVal = true;
                        }
                    }

                    break;

                case e_interfaceType.BluetoothSocket:
                    retVal = false;
                    break;

                case e_interfaceType.BluetoothLowPower:
                    retVal = false;
                    break;

                case e_interfaceType.EthernetSocket:
                    retVal = false;
                    break;


            }


            return retVal;
        }

        /// <summary>
        /// Acts only in the Opened, Operating or InBootloader state; otherwise it logs and returns
        /// false. On success it clears goodPort, sets Closed and Down and zeroes the timeout count,
        /// so the next SearchForInterface rescans. If closing throws, the state is left as it was
        /// and false is returned.
        /// </summary>
        public Boolean Close()
        {

            if (this.isOpen)
            {
                try
                {
                    switch (interfaceType)
                    {
                        case e_interfaceType.SerialPort:

                            if (sp.IsOpen)
                            {
                                sp.Close();
                            }

                            // Puts the read timeout back to the 500 ms that Open uses, since a
                            // successful probe raised it to 1000 ms.
                            sp.ReadTimeout = 500; //zynime, kaip reikia adaptuot
                            break;

                        case e_interfaceType.BluetoothSocket:

                            break;

                        case e_interfaceType.BluetoothLowPower:

                            break;


                        case e_interfaceType.EthernetSocket:


                            break;

                    }
                }
                catch (Exception exc) //pakolkas nebus errora, neisvalomas port, todel su code house negaus duomenu
                {


                    // InvalidOperationException is recorded as IOException; other errors are only
                    // logged.
                    if (exc is InvalidOperationException)
                    {
                        portCloseReason = CommunicationInterface.e_portCloseReason.IOException;
                    }
                    else
                    {
                        CommonFunctions.DebugPrint("Error closing " + openPort + ": " + exc.Message);
                    }

                    return false;
                }

                CommonFunctions.DebugPrint(openPort + " closed successfully");
                goodPort = "None";

                interfaceState = e_intefaceStates.Closed;
                subsequentTimeoutsCount = 0;
                linkStatus = e_linkStatus.Down;
                return true;
            }
            else
            {
                CommonFunctions.DebugPrint(openPort + " is not open");
                return false;
            }
        }

        /// <summary>
        /// Drops bytes still waiting to be sent. An InvalidOperationException closes the port and
        /// gives IOException; other exceptions are swallowed and leave Success. Every non-serial
        /// type returns NotImplemented.
        /// </summary>
        public e_operationStatus DiscardOutBuffer()
        {
            e_operationStatus retVal = e_operationStatus.Success;

            switch (interfaceType)
            {
                case e_interfaceType.SerialPort:
                    try
                    {
                        sp.DiscardOutBuffer();
                    }
                    catch (Exception exc)
                    {
                        if (exc is InvalidOperationException)
                        {
                            Close();
                            portCloseReason = CommunicationInterface.e_portCloseReason.IOException;
                            CommonFunctions.DebugPrint("USB kabelis istrauktas");
                            retVal = e_operationStatus.IOException;
                        }
                    }
                    break;

                case e_interfaceType.BluetoothSocket:
                    retVal = e_operationStatus.NotImplemented;
                    break;

                case e_interfaceType.BluetoothLowPower:
                    retVal = e_operationStatus.NotImplemented;
                    break;

                case e_interfaceType.EthernetSocket:
                    retVal = e_operationStatus.NotImplemented;
                    break;

                default:
                    retVal = e_operationStatus.NotImplemented;
                    break;


            }

            return retVal;
        }

        /// <summary>
        /// Same handling as DiscardOutBuffer, applied to received bytes still in the input buffer.
        /// </summary>
        public e_operationStatus DiscardInBuffer()
        {
            e_operationStatus retVal = e_operationStatus.Success;

            switch (interfaceType)
            {
                case e_interfaceType.SerialPort:
                    try
                    {
                        sp.DiscardInBuffer();
                    }
                    catch (Exception exc)
                    {
                        if (exc is InvalidOperationException)
                        {
                            Close();
                            portCloseReason = CommunicationInterface.e_portCloseReason.IOException;
                            CommonFunctions.DebugPrint("USB kabelis istrauktas");
                            retVal = e_operationStatus.IOException;
                        }
                    }
                    break;

                case e_interfaceType.BluetoothSocket:
                    retVal = e_operationStatus.NotImplemented;
                    break;

                case e_interfaceType.BluetoothLowPower:
                    retVal = e_operationStatus.NotImplemented;
                    break;

                case e_interfaceType.EthernetSocket:
                    retVal = e_operationStatus.NotImplemented;
                    break;

                default:
                    retVal = e_operationStatus.NotImplemented;
                    break;

            }

            return retVal;

        }

        /// <summary>
        /// Writes count bytes from the start of buffer. Returns PortClosed when isOpen is false,
        /// Timeout or TimeoutsCountReached on write timeouts, and IOException after closing on
        /// InvalidOperationException. Anything else gives OtherReadException. A successful write
        /// neither resets the timeout counter nor changes linkStatus.
        /// </summary>
        public e_operationStatus SendData(Byte[] buffer, Int32 count)
        {
            e_operationStatus retVal = e_operationStatus.Success;
            // Count at which the link is marked Lost: 3 while the link is Up, otherwise
            // CommonConstants.LINK_LOST_SUBSEQUENT_TIMEOUT. It is recomputed on every call from
            // the current linkStatus.
            UInt16 TIMEOUTS_LIMIT = CommonConstants.LINK_LOST_SUBSEQUENT_TIMEOUT;
            if (linkStatus == e_linkStatus.Up)
            {
                TIMEOUTS_LIMIT = 3;

            }

            if (!this.isOpen)
            {
                return e_operationStatus.PortClosed;
            }


            try
            {

                switch (interfaceType)
                {
                    case e_interfaceType.SerialPort:

                        sp.Write(buffer, 0, count);

                        break;


                    case e_interfaceType.BluetoothSocket:

                        retVal = e_operationStatus.NotImplemented;
                        break;


                    case e_interfaceType.BluetoothLowPower:

                        retVal = e_operationStatus.NotImplemented;
                        break;


                    case e_interfaceType.EthernetSocket:

                        retVal = e_operationStatus.NotImplemented;
                        break;

                    default:

                        retVal = e_operationStatus.NotImplemented;
                        break;
                }

                // Non-serial types leave here before the Success return.
                if (retVal == e_operationStatus.NotImplemented)
                {
                    return retVal;
                }

            }

            catch (Exception exc)
            {
                if (exc is TimeoutException)
                {
                    // While searching, timeouts are not counted, so a silent candidate port can
                    // neither mark the link Lost nor close it through the counter.
                    if (linkStatus != e_linkStatus.SearchingForPeer)
                    {
                        subsequentTimeoutsCount++;

                        // Exceeding the maximum is tested before the Lost check, so it closes the
                        // port first. Example with the link Up: the first two timeouts only return
                        // Timeout, the third sets Lost unless 3 already exceeds the maximum, and
                        // once the count passes MAX_ALLOWED_SUBSEQUENT_TIMEOUT the port is closed.
                        if (subsequentTimeoutsCount > CommonConstants.MAX_ALLOWED_SUBSEQUENT_TIMEOUT)
                        {
                            Close();
                            portCloseReason = CommunicationInterface.e_portCloseReason.TimeoutCountsReached;
                            return e_operationStatus.TimeoutsCountReached;
                        }
                        else if (subsequentTimeoutsCount == TIMEOUTS_LIMIT)
                        {
                            // Lost is set only at the exact count. Later timeouts leave it Lost,
                            // and later calls use LINK_LOST_SUBSEQUENT_TIMEOUT as their limit
                            // because the link is no longer Up.
                            linkStatus = e_linkStatus.Lost;

                        }
                    }

                    CommonFunctions.DebugPrint("send" + exc.Message + subsequentTimeoutsCount.ToString());
                    return e_operationStatus.Timeout;
                }
                else if (exc is InvalidOperationException)
                {
                    Close();
                    CommonFunctions.DebugPrint("USB kabelis istrauktas");
                    portCloseReason = CommunicationInterface.e_portCloseReason.IOException;

                    return e_operationStatus.IOException;

                }
                else
                {
                    CommonFunctions.DebugPrint("not timeout exception" + exc.Message);
                    return e_operationStatus.OtherReadException;
                }

            }


            return e_operationStatus.Success;
        }

        /// <summary>
        /// Fills buffer[0] to buffer[byteCnt-1] one ReadByte at a time, each waiting up to the
        /// port's read timeout; the first byte that times out ends the call, and bytes read before
        /// it stay in buffer. A buffer shorter than byteCnt throws IndexOutOfRangeException, which
        /// comes back as OtherReadException.
        /// </summary>
        public e_operationStatus ReceiveData(ref Byte[] buffer, Int32 byteCnt)
        {
            e_operationStatus retVal = e_operationStatus.Success;
            UInt16 TIMEOUTS_LIMIT = CommonConstants.LINK_LOST_SUBSEQUENT_TIMEOUT;
            if (linkStatus == e_linkStatus.Up)
            {
                TIMEOUTS_LIMIT = 3;

            }
            if (!this.isOpen)
            {
                return e_operationStatus.PortClosed;
            }


            try
            {


                switch (interfaceType)
                {
                    case e_interfaceType.SerialPort:

                        for (int i = 0; i < byteCnt; i++)
                        {
                            buffer[i] = (Byte)sp.ReadByte();
                        }

                        break;

                    case e_interfaceType.BluetoothSocket:

                        retVal = e_operationStatus.NotImplemented;
                        break;

                    case e_interfaceType.BluetoothLowPower:

                        retVal = e_operationStatus.NotImplemented;
                        break;

                    case e_interfaceType.EthernetSocket:

                        retVal = e_operationStatus.NotImplemented;
                        break;

                    default:

                        retVal = e_operationStatus.NotImplemented;
                        break;

                }


                // Every path that finishes without an exception, the NotImplemented ones included,
                // resets the count and marks the link Up.
                subsequentTimeoutsCount = 0;
                linkStatus = e_linkStatus.Up;
                return retVal;
            }
            catch (Exception exc)
            {

                // Timeout counting follows the same rules as in SendData.
                if (exc is TimeoutException)
                {
                    if (linkStatus != e_linkStatus.SearchingForPeer)
                    {
                        subsequentTimeoutsCount++;

                        if (subsequentTimeoutsCount > CommonConstants.MAX_ALLOWED_SUBSEQUENT_TIMEOUT)
                        {
                            Close();
                            portCloseReason = CommunicationInterface.e_portCloseReason.TimeoutCountsReached;
                            return e_operationStatus.TimeoutsCountReached;
                        }
                        else if (subsequentTimeoutsCount == TIMEOUTS_LIMIT)
                        {
                            linkStatus = e_linkStatus.Lost;

                        }
                        DiscardInBuffer(); //in pc timeout should delete ongoing data 
                    }
                    //At this point COM port is open so we make sure host doesn't send so long to detect timeout


                    CommonFunctions.DebugPrint(exc.Message + subsequentTimeoutsCount.ToString());


                    return e_operationStatus.Timeout;
                }
                else if (exc is InvalidOperationException)
                {
                    Close();
                    CommonFunctions.DebugPrint("USB kabelis istrauktas");
                    portCloseReason = CommunicationInterface.e_portCloseReason.IOException;
                    return e_operationStatus.IOException;
                }
                else
                {
                    CommonFunctions.DebugPrint("not timeout exception" + exc.Message);
                    return e_operationStatus.OtherReadException;
                }

            }
        }

        /// <summary>
        /// Reads one byte with the same status results and timeout counting as ReceiveData; both
        /// probe reply readers below read through this method.
        /// </summary>
        public e_operationStatus ReadByte(ref Byte rxByte)
        {
            e_operationStatus retVal = e_operationStatus.Success;
            UInt16 TIMEOUTS_LIMIT = CommonConstants.LINK_LOST_SUBSEQUENT_TIMEOUT;

            if (linkStatus == e_linkStatus.Up)
            {
                TIMEOUTS_LIMIT = 3;

            }


            if (!this.isOpen)
            {
                return e_operationStatus.PortClosed;
            }


            try
            {


                switch (interfaceType)
                {
                    case e_interfaceType.SerialPort:
                        rxByte = (Byte)sp.ReadByte();
                        break;

                    case e_interfaceType.BluetoothSocket:

                        retVal = e_operationStatus.NotImplemented;
                        break;

                    case e_interfaceType.BluetoothLowPower:

                        retVal = e_operationStatus.NotImplemented;
                        break;

                    case e_interfaceType.EthernetSocket:

                        retVal = e_operationStatus.NotImplemented;
                        break;

                    default:

                        retVal = e_operationStatus.NotImplemented;
                        break;

                }


                subsequentTimeoutsCount = 0;
                linkStatus = e_linkStatus.Up;
                return retVal;
            }
            catch (Exception exc)
            {

                if (exc is TimeoutException)
                {
                    if (linkStatus != e_linkStatus.SearchingForPeer)
                    {
                        subsequentTimeoutsCount++;

                        if (subsequentTimeoutsCount > CommonConstants.MAX_ALLOWED_SUBSEQUENT_TIMEOUT)
                        {
                            Close();
                            portCloseReason = CommunicationInterface.e_portCloseReason.TimeoutCountsReached;
                            return e_operationStatus.TimeoutsCountReached;
                        }
                        else if (subsequentTimeoutsCount == TIMEOUTS_LIMIT)
                        {
                            linkStatus = e_linkStatus.Lost;

                        }
                        DiscardInBuffer(); //in pc timeout should delete ongoing data 
                    }
                    //At this point COM port is open so we make sure host doesn't send so long to detect timeout


                    CommonFunctions.DebugPrint(exc.Message + subsequentTimeoutsCount.ToString());


                    return e_operationStatus.Timeout;
                }
                else if (exc is InvalidOperationException)
                {
                    Close();
                    CommonFunctions.DebugPrint("USB kabelis istrauktas");
                    portCloseReason = CommunicationInterface.e_portCloseReason.IOException;
                    return e_operationStatus.IOException;
                }
                else
                {
                    CommonFunctions.DebugPrint("not timeout exception" + exc.Message);
                    return e_operationStatus.OtherReadException;
                }

            }
        }

        #endregion

        //
        //PRIVATE METHODS
        //

        #region PRIVATE METHODS

        private List<Tuple<String, Byte>> GetComPorts(Byte comNum)
        {
            String[] bluetoothPortNames = new string[comNum];
            string[] goodBluetoothPorts = new string[comNum];
            string[] allPortNames = SerialPort.GetPortNames();
            bluetoothPortNames = GetAllBluetoothSerialPorts();
            goodBluetoothPorts = GetGoodBluetoothSerialPorts();

            // Removes every Bluetooth-enumerated port from the plain list; only the ports accepted
            // by GetGoodBluetoothSerialPorts are added back below.
            var normalPortNames = allPortNames.Except(bluetoothPortNames).ToArray();

            List<Tuple<String, Byte>> retVal = new List<Tuple<String, Byte>>();


            foreach (String item in normalPortNames)
            {
                // Wired ports get 4 probe rounds in CheckComPorts.
                retVal.Add(new Tuple<String, Byte>(item, (Byte)0x04));
            }

            foreach (String item in goodBluetoothPorts)
            {
                // Accepted Bluetooth ports get 10 rounds. Example: with COM3 wired and COM8 an
                // accepted Bluetooth port, the list is (COM3, 4), (COM8, 10), and COM3 is tried
                // first.
                retVal.Add(new Tuple<String, Byte>(item, (Byte)0x0A));

            }

            return retVal;

        }

        /// <summary>
        /// Tries ports in list order and stops at the first that answers. Each port is opened and
        /// then given up to Item2 rounds, each round trying ModbusProbe and, if that fails,
        /// ZalvatiaProbe at the bootloader address. A Modbus answer ends in Operating and a
        /// bootloader answer in InBootloader; both raise the read timeout to 1000 ms and return
        /// true. A port that never answers is closed. A null entry returns false at once.
        /// </summary>
        private Boolean CheckComPorts(List<Tuple<String, Byte>> portNames, ref String availablePort, ref Boolean taskRunnig)
        {

            foreach (Tuple<String, Byte> portName in portNames)
            {
                // Checked between ports and again before each probe below; once cleared, the
                // remaining rounds do nothing, the port is closed and false is returned.
                if (taskRunnig == false)
                {
                    break;
                }
                if (portName == null)
                {
                    return false;
                }

                // An entry with 0 rounds still gets one.
                Byte observedAttempt = portName.Item2;
                if (observedAttempt < 1)
                {
                    observedAttempt = 1;
                }

                if (this.Open(portName.Item1.ToString(), e_interfaceType.SerialPort))
                {
                    for (byte i = 0; i < observedAttempt; i++)
                    {

                        // Short-circuit evaluation means ModbusProbe runs only while the task flag
                        // is set.
                        if ((taskRunnig == true) && (this.ModbusProbe()))
                        {

                            // When called from SearchForInterface, availablePort refers to
                            // goodPort, so both assignments write the same field.
                            availablePort = portName.Item1;
                            goodPort = openPort;
                            try
                            {
                                // If this throws InvalidOperationException, the break leaves the
                                // round loop and the Close below resets goodPort to "None".
                                this.readTimeout = 1000;
                            }
                            catch (Exception exc)
                            {
                                if (exc is InvalidOperationException)
                                {
                                    CommonFunctions.DebugPrint("USB kabelis istrauktas");
                                    break;
                                }
                            }
                            interfaceState = e_intefaceStates.Operating;
                            return true;

                        }
                        else if (taskRunnig == true)
                        {
                            String status = null;     // jei atsako, tai busim bootloader
                            // Tried only after the Modbus probe failed in this round; a reply here
                            // means the device answered at the bootloader address.
                            if (ZalvatiaProbe(CommonConstants.BOOT_SLAVE_ADDR, ref status) == true)
                            {
                                goodPort = openPort;
                                // Posted to the thread captured in the constructor; the lambda
                                // reads goodPort when it runs, not when it is posted.
                                mainWindowDispatcher.BeginInvoke(new Action(() => this.lblComStatus.Content = "Connected to BMS on " + goodPort), null);
                                mainWindowDispatcher.BeginInvoke(new Action(() => this.lblOnlineStatus.Content = " In Bootloader"), null);

                                try
                                {
                                    this.readTimeout = 1000;
                                }
                                catch (Exception exc)
                                {
                                    if (exc is InvalidOperationException)
                                    {
                                        CommonFunctions.DebugPrint("USB kabelis istrauktas");
                                        break;

                                    }
                                }
                                interfaceState = e_intefaceStates.InBootloader;
                                return true;
                            }
                        }


                    }
                    // Reached after all rounds fail or after a break above; closes the port, which
                    // also clears goodPort.
                    this.Close(); //jei neatsako closinam
                }

            }

            return false;
        }

        /// <summary>
        /// Labels updated from CheckComPorts through mainWindowDispatcher.
        /// </summary>
        Label lblComStatus;
        Label lblOnlineStatus;
        /// <summary>
        /// Dispatcher of the thread that constructed this object.
        /// </summary>
        Dispatcher mainWindowDispatcher;

        /// <summary>
        /// Clears both buffers, sends a fixed 8-byte Modbus request with its CRC filled in, and
        /// reads up to 9 bytes back. Returns true only if Modbus.CheckResponse accepts the reply.
        /// The Tx and Rx boxes flash green for about 30 ms around the send and after a valid reply.
        /// </summary>
        public Boolean ModbusProbe()
        {
            if (isOpen)
            {
                // An IOException status means the discard already closed the port.
                // Short-circuiting skips DiscardInBuffer when DiscardOutBuffer fails that way.
                if (DiscardOutBuffer() == e_operationStatus.IOException || DiscardInBuffer() == e_operationStatus.IOException)
                {
                    return false; //CLOSINO JEI KLAIDA
                }
                // The last two bytes are placeholders that the CRC below overwrites.
                Byte[] cmd = new Byte[] { 0x01, 0x03, 0x00, 0x00, 0x00, 0x02, 0x00, 0x00 };
                Byte[] crcBuff = new Byte[] { 0x00, 0x00 };
                // GetCRC fills crcBuff, and its two bytes go into positions 6 and 7 in the order
                // returned.
                Modbus.GetCRC(cmd, ref crcBuff);
                cmd[6] = crcBuff[0];
                cmd[7] = crcBuff[1];
                Byte[] response = new Byte[9];
                try
                {

                    // BeginInvoke returns at once; the Sleep holds this thread so the two colour
                    // changes are queued about 30 ms apart.
                    this.tBoxTx.Dispatcher.BeginInvoke(new Action(() => this.tBoxTx.Background = System.Windows.Media.Brushes.LimeGreen), null);
                    System.Threading.Thread.Sleep(30);
                    this.tBoxTx.Dispatcher.BeginInvoke(new Action(() => this.tBoxTx.Background = System.Windows.Media.Brushes.DarkGreen), null);

                    // Only IOException aborts here; a Timeout or other status from the send moves
                    // on to reading the reply.
                    if (SendData(cmd, cmd.Length) == e_operationStatus.IOException)
                    {
                        return false; //CLOSINO JEI KLAIDA
                    }
                    // False means a read failed or timed out, and the response may be only partly
                    // filled.
                    if (ProbeGetResponse(ref response) == false)
                    {
                        return false; //CLOSINO JEI KLAIDA
                    }
                }
                catch (Exception exc)
                {
                    CommonFunctions.DebugPrint("Error in read event: " + exc.Message);
                    return false;
                }


                // ProbeGetResponse may have shortened response to 6 bytes, so CheckResponse sees
                // either 6 or 9 bytes.
                if (Modbus.CheckResponse(response) == true)
                {
                    this.tBoxRx.Dispatcher.BeginInvoke(new Action(() => this.tBoxRx.Background = System.Windows.Media.Brushes.LimeGreen), null);
                    System.Threading.Thread.Sleep(30);
                    this.tBoxRx.Dispatcher.BeginInvoke(new Action(() => this.tBoxRx.Background = System.Windows.Media.Brushes.DarkGreen), null);
                    CommonFunctions.DebugPrint("Read successful");
                    return true;
                }
                else
                {
                    CommonFunctions.DebugPrint("CRC error");
                    return false;
                }

            }
            else
            {
                CommonFunctions.DebugPrint("Serial port not open");
                return false;
            }
        }

        //UART PROBE

        public Boolean ZalvatiaProbe(int slaveAddr, ref string status)
        {
            // Asks the device at slaveAddr for its CPU status using ZalvatiaProtocol framing: it
            // builds the request, sends it, then reads a fixed-length acknowledge and a status
            // frame. Returns true and sets status only when the acknowledge passes CRC, carries
            // ACK_LSB_NIBBLE and comes from slaveAddr, and the status frame passes its CRC.
            Byte[] cmd = new Byte[CommonConstants.MAX_FIRMWARE_PACKET];
            Byte[] response = new Byte[CommonConstants.ACK_LENGTH];

            // key is the write position in cmd; each Add call advances it through its ref
            // argument.
            int cmdkey = 0x00;
            int key = 0x00;
            int data = 0x01;
            int aux = 0x01;

            if (isOpen)
            {
                ZalvatiaProtocol.AddDataLinkHeader((byte)commandID.FirmwareUpdate, 0, slaveAddr, ref cmd, ref key);
                ZalvatiaProtocol.AddTransportHeader((byte)payloadFirmType.FirmCPUStatus, cmdkey, data, aux, ref cmd, ref key);
                ZalvatiaProtocol.AddCRC(ref cmd, ref key);
                // Buffers are cleared after the frame is built and right before sending, so stale
                // bytes cannot be taken as the acknowledge.
                if (DiscardOutBuffer() == e_operationStatus.IOException || DiscardInBuffer() == e_operationStatus.IOException)
                {
                    return false; //CLOSINO JEI KLAIDA
                }
                try
                {
                    // AddCRC has trimmed cmd to the built frame, so only the frame is sent.
                    if (SendData(cmd, cmd.Length) == e_operationStatus.IOException)
                    {
                        return false; //CLOSINO JEI KLAIDA
                    }
                    // A single zero byte ahead of the reply is dropped; see
                    // GetResponseSkippingLeadingZero.
                    if (GetResponseSkippingLeadingZero(ref response) == false)
                    {
                        return false; //CLOSINO JEI KLAIDA
                    }
                }
                catch (Exception exc)
                {
                    CommonFunctions.DebugPrint("Error in write event: " + exc.Message);
                    return false;
                }

                // All three checks must hold; a NACK, a wrong sender or a bad CRC fails the probe
                // before the status frame is read.
                if ((ZalvatiaProtocol.CheckResponseCRC(response)) && (ZalvatiaProtocol.GetLinkInfoPrefix(response) == CommonConstants.ACK_LSB_NIBBLE) && (ZalvatiaProtocol.GetLinkSourceID(response) == (Byte)slaveAddr))
                {
                    CommonFunctions.DebugPrint("Write successful");
                    // The same array is reused for the status frame; the read that follows
                    // overwrites every byte.
                    Array.Resize(ref response, CommonConstants.STATUS_LENGTH);
                    try
                    {
                        if (GetResponseSkippingLeadingZero(ref response) == false)
                        {
                            return false; //CLOSINO JEI KLAIDA
                        }
                    }
                    catch (Exception exc)
                    {
                        CommonFunctions.DebugPrint("Error in read event: " + exc.Message);
                        return false;
                    }
                    if (ZalvatiaProtocol.CheckResponseCRC(response))
                    {
                        status = ZalvatiaProtocol.GetStatusString(response);
                        CommonFunctions.DebugPrint(status);
                        
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    CommonFunctions.DebugPrint("CRC error or got NACK");
                    return false;
                }
            }
            else
            {
                CommonFunctions.DebugPrint("Serial port not open");
                return false;
            }


        }

        /// <summary>
        /// Reads response.Length bytes through ReadByte and fails on PortClosed, Timeout,
        /// IOException or TimeoutsCountReached; OtherReadException and NotImplemented do not stop
        /// it. Because response is passed by ref, a resize here shows up in the caller.
        /// </summary>
        private Boolean ProbeGetResponse(ref Byte[] response)
        {
            e_operationStatus observedStatus = e_operationStatus.NotSet;
            for (int i = 0; i < response.Length; i++)
            {
                observedStatus = ReadByte(ref response[i]);

                if ((observedStatus == e_operationStatus.PortClosed) || (observedStatus == e_operationStatus.Timeout) || (observedStatus == e_operationStatus.IOException) || (observedStatus == e_operationStatus.TimeoutsCountReached))
                {
                    return false;
                }

                // The loop bound is re-read on each pass, so after the resize at i == 1 reading
                // stops after 6 bytes instead of 9. Example: a reply whose second byte is 0 yields
                // a 6-byte array; any other second byte leads to 9 reads.
                if ((i == 1) && (response[1] == 0))
                {
                    Array.Resize(ref response, 6);

                }
            }

            return true;
        }

        /// <summary>
        /// Fills response from the port, discarding one zero byte that arrives first. Example with
        /// a 3-byte array: incoming 00 A1 B2 C3 gives A1 B2 C3, incoming A1 B2 C3 gives the same,
        /// and incoming 00 00 A1 B2 gives 00 A1 B2. Besides the listed failure statuses, any
        /// exception, such as from an empty array, also returns false.
        /// </summary>
        private Boolean GetResponseSkippingLeadingZero(ref Byte[] response)
        {
            e_operationStatus observedStatus = e_operationStatus.NotSet;
            try
            {
                int j = 0;
                observedStatus = ReadByte(ref response[0]);

                if ((observedStatus == e_operationStatus.PortClosed) || (observedStatus == e_operationStatus.Timeout) || (observedStatus == e_operationStatus.IOException) || (observedStatus == e_operationStatus.TimeoutsCountReached))
                {
                    return false;
                }

                // A zero first byte is left in slot 0 for the loop to overwrite, since the loop
                // then starts at index 0.
                if (response[0] != 0)
                {
                    j = 1;
                }

                for (; j < response.Length; j++)
                {
                    observedStatus = ReadByte(ref response[j]);
                    if ((observedStatus == e_operationStatus.PortClosed) || (observedStatus == e_operationStatus.Timeout) || (observedStatus == e_operationStatus.IOException) || (observedStatus == e_operationStatus.TimeoutsCountReached))
                    {
                        return false;
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }





        #region BLUETOOTH PORT NAMES

        /// <summary>
        /// Returns COM names of WMI Plug and Play devices in the class given by the GUID below. A
        /// device is kept only if its ID has at least five '&amp;'-separated parts and the fifth
        /// part, up to the first '_', parses as a nonzero hexadecimal number.
        /// </summary>
        public static string[] GetGoodBluetoothSerialPorts()
        {


            // Captures the first "COM" plus digits in the device name; "Standard Serial Port
            // (COM8)" gives COM8.
            Regex r = new Regex(@"(COM\d+)");
            List<string> portStrings = new List<string>();
            // The searcher and its results hold system handles, so both are disposed after the loop.
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity"))
            using (ManagementObjectCollection devices = searcher.Get())
            foreach (ManagementObject obj in devices)
            {
                string name = obj["Name"] as string;
                string deviceId = obj["DeviceID"] as string;
                string classGuid = obj["ClassGuid"] as string;

                // The Bluetooth serial ports are enumerated by a special class GUID
                if ((classGuid != null) && (deviceId != null) && string.Equals(classGuid, "{4d36e978-e325-11ce-bfc1-08002be10318}", StringComparison.InvariantCulture))
                {
                    // While we're generally interested in the serial port we'll provide the entire
                    // name as well since BluetoothSerialPorts don't always some with distinctive
                    // names.  For instance, a Widcomm port will return "BT Serial Port (COM13)" 
                    // but Microsoft will return just "Standard Serial Port (COM8)". 
                    string[] idParts = deviceId.Split('&');
                    // Device IDs with four or fewer parts are skipped.
                    if (idParts.Length > 4)
                    {
                        // Parse address
                        string addressString = idParts[4].Split('_')[0];                      
                        Match m = r.Match(name);
                        String connectedPortNumber = "";
                        // If the name holds no COM number, connectedPortNumber stays empty and an
                        // empty string is added below.
                        if (m.Success)
                        {
                            connectedPortNumber = m.Groups[1].ToString();

                        }
                        // Example: a part "ABC_1" gives "ABC", which is 2748 in hexadecimal and
                        // passes, while a part that parses to 0 is skipped. Convert.ToUInt64
                        // throws on text that is not hexadecimal.
                        if (Convert.ToUInt64(addressString, 16) > 0)
                        {
                            String registryName = GetBluetoothRegistryName(addressString);
                            portStrings.Add(connectedPortNumber);
                        }

                    }
                }
            }
            return portStrings.ToArray();
        }

        /// <summary>
        /// Reads the "Name" binary value under the BTHPORT Devices key for address and decodes it
        /// as ASCII. Returns an empty string when the key or value is missing or the value is not a
        /// byte array.
        /// </summary>
        private static string GetBluetoothRegistryName(string address)
        {
            // \HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\BTHPORT\Parameters\Devices\<bluetooth address>\Name
            // The name is set by the peer device during pairing, so it should match the advertised name.
            string name = "";
            string FormatRegKeyForDevices = @"SYSTEM\CurrentControlSet\Services\BTHPORT\Parameters\Devices";
            String subkey = String.Format(@"{0}\{1}", FormatRegKeyForDevices, address);
            using (RegistryKey subkeys = Registry.LocalMachine.OpenSubKey(subkey))
            {
                if (subkeys != null)
                {
                    byte[] nameBytes = subkeys.GetValue("Name") as byte[];
                    if (null != nameBytes)
                    {
                        name = Encoding.ASCII.GetString(nameBytes);
                    }
                }
            }
            return name;
        }

        /// <summary>
        /// Returns COM names of WMI devices whose PNPDeviceID contains "BTHENUM" and whose Name
        /// contains "(COM"; GetComPorts removes these from the plain port list.
        /// </summary>
        public static string[] GetAllBluetoothSerialPorts()
        {
            List<string> portStrings = new List<string>();
            String[] arrPortName;
            // Searcher and results are disposed the same way as in GetGoodBluetoothSerialPorts.
            using (ManagementObjectSearcher searchProcedure = new ManagementObjectSearcher(
                "SELECT * FROM Win32_PnPEntity"))
            using (ManagementObjectCollection devices = searchProcedure.Get())
            foreach (ManagementObject item in devices)
            {
                if (item != null &&
                    item["PNPDeviceID"].ToString().Contains(@"BTHENUM") &&
                    item["Name"] != null &&
                    item["Name"].ToString().Contains("(COM"))
                {
                    // Splitting the caption on both parentheses puts the port name at index 1;
                    // "Standard Serial Port (COM8)" splits into the leading text, "COM8" and an
                    // empty tail.
                    arrPortName = ((String)item["Caption"]).Split(new char[] { ')', '(' });
                    if ((arrPortName.Count() > 0) && (arrPortName[1].Contains("COM")))
                    {
                        portStrings.Add(arrPortName[1]);
                    }
                }
            }

            return portStrings.ToArray();
        }



        #endregion

        #endregion

    }





}
