/*
 * Talks to a BMS over a serial-style link by building request frames, sending them through the
 * shared CommunicationInterface and reading the replies back one byte at a time. Every request is
 * an address byte, a function byte, an optional payload, then a two-byte Modbus CRC-16 stored low
 * byte first. GetCRC fills that CRC and CheckResponse checks replies the same way. Fixed-size
 * replies go through GetResponse, which sets the frame length from the reply's function byte.
 * Multi-packet replies go through GetResponseUnknownLength, which reads a length byte and a
 * more-packets flag. Each public method checks that the port is open, clears both buffers, sends,
 * reads and checks the CRC. It returns a bool and, on most paths, leaves a text outcome in
 * enerbusStatus.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;

namespace Battery_Insider
{
    class EnerBus
    {

        /// <summary>
        /// Cached copy of the interface's open flag, refreshed only when getPortOpenStatus is read.
        /// </summary>
        bool isportOpen;
        /// <summary>
        /// Text of the last outcome, overwritten by whichever public method last set it. Paths that
        /// return false straight after a failed discard or send leave the previous text in place.
        /// </summary>
        public string enerbusStatus;

        /// <summary>
        /// The single link used by every method for discarding, sending and reading, so calls on
        /// one EnerBus share its buffers and timeouts.
        /// </summary>
        CommunicationInterface bmsInterface;

        //Constructor 
        public EnerBus(ref CommunicationInterface intfc)
        {
            // Only the reference is stored, so if the caller later assigns a different interface
            // to its variable, this object still uses the one passed in.
            this.bmsInterface = intfc;
        }

        //Deconstructor
        ~EnerBus()
        {
        }
        //Model CRC calculation
        void GetCRC(byte[] message, ref byte[] CRC)
        {
            // Standard Modbus CRC-16 with start value 0xFFFF and reflected polynomial 0xA001. The
            // last two bytes of message are skipped because they are the CRC slots themselves. For
            // a 4-byte request, only the address and function bytes are hashed.
            ushort CRCFull = 0xFFFF;
            byte CRCHigh = 0xFF, CRCLow = 0xFF;
            // Callers must pass at least two bytes. The same routine serves both outgoing frames,
            // whose tail is still zero, and received frames, whose tail holds the sender's CRC.
            for (int i = 0; i < (message.Length) - 2; i++)
            {
                CRCFull = (ushort)(CRCFull ^ message[i]);

                for (int j = 0; j < 8; j++)
                {
                    ushort CRCLSB = (ushort)(CRCFull & 0x0001);
                    // Masking with 0x7FFF after the shift makes sure no high bit survives from the
                    // 16-bit cast, so the step is a plain logical right shift.
                    CRCFull = (ushort)((CRCFull >> 1) & 0x7FFF);

                    if (CRCLSB == 1)
                        CRCFull = (ushort)(CRCFull ^ 0xA001);
                }
            }
            // The CRC goes out low byte first, so CRC[0] holds the low byte and CRC[1] the high
            // byte. CheckResponse expects the same order at the frame's tail.
            CRC[1] = CRCHigh = (byte)((CRCFull >> 8) & 0xFF);
            CRC[0] = CRCLow = (byte)(CRCFull & 0xFF);
        }

        //Get response bytes from port
        bool GetResponse(ref byte[] response)
        {
            // Fills response one byte at a time. The loop bound is re-read each pass, so a resize
            // during the loop changes how many bytes are read.
            CommunicationInterface.e_operationStatus stat = CommunicationInterface.e_operationStatus.NotSet;

            for (int i = 0; i < response.Length; i++)
            {
                // Any status other than the four failures listed below counts as a good read.
                stat = bmsInterface.ReadByte(ref response[i]);

                if ((stat == CommunicationInterface.e_operationStatus.PortClosed) || 
                    (stat == CommunicationInterface.e_operationStatus.Timeout) ||
                    (stat == CommunicationInterface.e_operationStatus.IOException) ||
                    (stat == CommunicationInterface.e_operationStatus.TimeoutsCountReached) )
                {
                    // On failure the bytes already read stay in response, but the caller gets
                    // false and discards them.
                    return false;
                }
                else
                {
                    //Resize response lenght if this is not ack packet
                    if ((i == 1) && (response[1] == 0))
                        Array.Resize(ref response, 6);
                    else if ((i == 1) && (response[1] != 0))
                    {
                        int count = response.Length;
                        // The function byte selects a fixed reply length. Codes 0x14, 0x15, 0x18,
                        // 0x19 and 0x1A give 8 bytes, and 0x16 and 0x17 give 6. Any other nonzero
                        // code keeps the caller's length. For example, 0x1D in GetSettingsValues
                        // keeps (regQuantity*2)+5.
                        switch (response[1])
                        {
                            case 0x14:
                                count = 0x08;
                                break;
                            case 0x15:
                                count = 0x08;
                                break;
                            case 0x16:
                                count = 0x06;
                                break;
                            case 0x17:
                                count = 0x06;
                                break;
                            case 0x18:
                                count = 0x08;
                                break;
                            case 0x19:
                                count = 0x08;
                                break;
                            case 0x1A:
                                count = 0x08;
                                break;
                        }
                        // Because response is passed by ref, Array.Resize replaces the caller's
                        // array as well. Shrinking below the current index ends the loop on the
                        // next check.
                        Array.Resize(ref response, count);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Reads one packet of a multi-packet reply. The caller's array needs at least 3 bytes so
        /// the length byte at index 2 can be read before the frame size is known. packetsToGet is
        /// overwritten from each packet's own header.
        /// </summary>
        bool GetResponseUnknownLength(ref byte[] response, ref byte packetsToGet)
        {
            CommunicationInterface.e_operationStatus stat = CommunicationInterface.e_operationStatus.NotSet;

            for (int i = 0; i < response.Length; i++)
            {
                stat = bmsInterface.ReadByte(ref response[i]);

                if ((stat == CommunicationInterface.e_operationStatus.PortClosed) ||
                    (stat == CommunicationInterface.e_operationStatus.Timeout) ||
                    (stat == CommunicationInterface.e_operationStatus.IOException) ||
                    (stat == CommunicationInterface.e_operationStatus.TimeoutsCountReached))
                {
                    return false;
                }
                else
                {
                    //Resize response lenght if this is not ack packet
                    if ((i == 1) && (response[1] == 0))
                        Array.Resize(ref response, 6);
                    else if ((i == 2) && (response[1] != 0))
                    {
                        int count = 0;
                        // Byte 2 of a nonzero-function frame carries the data length in its low
                        // six bits. Its top bit marks that more packets follow.
                        count = response[2];       // Packet length

                        if ((count & 0x80) == 0x80)
                        {
                            // A packet with the more-packets flag set is always a full 68-byte
                            // frame: 63 data bytes plus 3 header bytes and 2 CRC bytes. Its low
                            // six bits give the total packet count, so this packet is subtracted.
                            // For example, 0x83 gives 68 bytes and leaves 2 more packets to read.
                            Array.Resize(ref response, 68);
                            packetsToGet = (byte)(count & 0x3F);    //Packets more to get
                            packetsToGet = (byte)(packetsToGet - 1);
                        }
                        else
                        {
                            // The last or only packet is sized from its length field plus the 3
                            // header bytes and 2 CRC bytes. For example, 0x10 gives 16 + 5 = 21
                            // bytes and sets packetsToGet to 0, which ends the callers' loops.
                            Array.Resize(ref response, ((count & 0x3F) + 5));
                            packetsToGet = 0;
                        }
                    }
                }
            }
            return true;
        }

        //Check CRC
        bool CheckResponse(byte[] response)
        {
            // Recomputes the CRC over everything except the last two bytes, then compares the low
            // byte at Length-2 and the high byte at Length-1, matching the order GetCRC writes.
            byte[] CRC = new byte[2];

            GetCRC(response, ref CRC);
            if ((CRC[0] == response[response.Length - 2]) && (CRC[1] == response[response.Length - 1]))
            {
                return true;
            }
            else
                return false;
        }

        public bool getPortOpenStatus
        {
            // Reading this property also updates isportOpen, so the field is only as fresh as the
            // last read.
            get { return this.isportOpen = bmsInterface.isOpen; }
        }

        //Write fields to BMS
        public bool ResetBMSField(byte address, byte setType)
        {
            // Function code 0x02 carries setType as its only payload byte, giving a 5-byte
            // request.
            byte functionCode = 0x02;
            byte[] CRC = new byte[2];

            if (bmsInterface.isOpen)
            {
                // Both buffers are cleared before sending so bytes left over from an earlier
                // exchange are not read as this reply.
                if (bmsInterface.DiscardOutBuffer() == CommunicationInterface.e_operationStatus.IOException) return false;
                if (bmsInterface.DiscardInBuffer() == CommunicationInterface.e_operationStatus.IOException) return false;

                byte[] outgoingMess = new byte[5];
                // Starts at 5 bytes. 0x02 is not in GetResponse's length table, so a nonzero reply
                // keeps 5 bytes, while a zero second byte makes it 6.
                byte[] answer = new byte[5];

                outgoingMess[0] = address;
                outgoingMess[1] = functionCode;
                outgoingMess[2] = setType;

                // Computed while the two tail bytes are still zero. GetCRC skips them anyway.
                GetCRC(outgoingMess, ref CRC);

                //Set CRC
                outgoingMess[outgoingMess.Length - 2] = CRC[0];
                outgoingMess[outgoingMess.Length - 1] = CRC[1];

                try
                {
                    // A send failure returns false without changing enerbusStatus.
                    if (bmsInterface.SendData(outgoingMess, outgoingMess.Length) == CommunicationInterface.e_operationStatus.IOException) return false;

                    //3. Get the response
                    if (!GetResponse(ref answer))
                    {
                        enerbusStatus = "No response from BMS: ";
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    enerbusStatus = "Error in read event: " + ex.Message;
                    return false;
                }

                //4. Check CRC
                if (CheckResponse(answer))
                {
                    enerbusStatus = "Write successful";
                    return true;
                }
                else
                {
                    enerbusStatus = "CRC error";
                    return false;
                }
            }
            else
            {
                enerbusStatus = "Serial port not open";
                return false;
            }
        }

        public bool ReadEvents(byte address, byte EventsType, ref byte[] eventsList, TextBox tBoxT, TextBox tBoxR)
        {
            // Collects only the data bytes of each packet, without headers or CRCs. The 64-byte
            // start is replaced by a resize after the first packet.
            byte[] list = new byte[64];
            int counter = 0;
            int respLenth = 0;
            byte[] CRC = new byte[2];

            if (bmsInterface.isOpen)
            {
                if (bmsInterface.DiscardOutBuffer() == CommunicationInterface.e_operationStatus.IOException) return false;
                if (bmsInterface.DiscardInBuffer() == CommunicationInterface.e_operationStatus.IOException) return false;

                // The request is just address, events function byte and CRC. The reply starts at 5
                // bytes so that GetResponseUnknownLength can reach the length byte at index 2.
                byte[] outgoingMess = new byte[4];
                byte[] answer = new byte[5];

                //Create packet to send
                outgoingMess[0] = address;
                outgoingMess[1] = EventsType;

                GetCRC(outgoingMess, ref CRC);

                //Set CRC
                outgoingMess[outgoingMess.Length - 2] = CRC[0];
                outgoingMess[outgoingMess.Length - 1] = CRC[1];

                byte getPackets = 0;

                try
                {

                    // BeginInvoke queues the color change on the text box's own UI thread and
                    // returns at once. The 30 ms sleep puts a gap between the bright and dark
                    // colors as the transmit indicator.
                    tBoxT.Dispatcher.BeginInvoke(
                                new Action(() => { tBoxT.Background = Brushes.LimeGreen; }));

                    System.Threading.Thread.Sleep(30);

                    tBoxT.Dispatcher.BeginInvoke(
                             new Action(() => { tBoxT.Background = Brushes.DarkGreen; }));

                    //2. Send the message to the port
                    if (bmsInterface.SendData(outgoingMess, outgoingMess.Length) == CommunicationInterface.e_operationStatus.IOException) return false;

                    //3. Get the response
                    if (!GetResponseUnknownLength(ref answer, ref getPackets))
                        return false;

                    // Data sits between the 3 header bytes and the 2 CRC bytes. For example, a
                    // 21-byte frame gives 16 data bytes, copied from offset 3. This copy happens
                    // before the CRC check, but a failed check returns before eventsList is
                    // assigned.
                    Array.Resize(ref list, answer.Length - 5);          // Resize list to first packet data length
                    Buffer.BlockCopy(answer, 3, list, 0, (answer.Length - 5));   //copy first packet

                    counter = answer.Length - 5;

                    //4. Check CRC
                    if (!CheckResponse(answer))
                    {
                        // A CRC failure on the first packet returns false without setting
                        // enerbusStatus.
                        return false;
                    }

                    // Same flash as above, on the receive indicator, for the first good packet.
                    tBoxR.Dispatcher.BeginInvoke(
                                new Action(() => { tBoxR.Background = Brushes.LimeGreen; }));

                    System.Threading.Thread.Sleep(30);

                    tBoxR.Dispatcher.BeginInvoke(
                                  new Action(() => { tBoxR.Background = Brushes.DarkGreen; }));


                    // A continuation packet that fails its CRC ends the read as failed, so an
                    // incomplete event list is not taken as the whole log.
                    while (getPackets != 0) //if package has more packets - get them
                    {
                        //3. Get the response
                        if (!GetResponseUnknownLength(ref answer, ref getPackets))
                            return false;

                        //4. Check CRC
                        if (CheckResponse(answer))
                        {
                            tBoxR.Dispatcher.BeginInvoke(
                                new Action(() => { tBoxR.Background = Brushes.LimeGreen; }));

                            System.Threading.Thread.Sleep(30);

                            tBoxR.Dispatcher.BeginInvoke(
                                 new Action(() => { tBoxR.Background = Brushes.DarkGreen; }));

                            // Each continuation packet adds Length - 5 data bytes. For example,
                            // after a 68-byte first packet (63 bytes) and a 21-byte last packet
                            // (16 bytes), counter is 79 and the second block starts at offset 63.
                            respLenth = answer.Length - 5;                              // Calculate segment of packet to add
                            counter += respLenth;

                            Array.Resize(ref list, counter);                           // Resize list to summ packets length
                            Buffer.BlockCopy(answer, 3, list, (counter - respLenth),    // Start to adding after prevoius segment
                                            (answer.Length - 5));                       // Lenght equal to packet lenght

                            // enerbusStatus is set to success only inside this loop, so a
                            // single-packet read leaves the earlier text unchanged.
                            enerbusStatus = "Read successful";
                        }
                        else
                        {
                            enerbusStatus = "CRC error";
                            return false;
                        }
                    }
                    // eventsList is replaced only after every packet has passed, so the caller's
                    // array is untouched on any failure.
                    eventsList = list;

                    Array.Resize(ref eventsList, counter);
                }
                catch (Exception ex)
                {
                    enerbusStatus = "Error in read event: " + ex.Message;
                    return false;
                }
                return true;
            }
            else
            {
                enerbusStatus = "Serial port not open";
                return false;
            }
        }



        //Read one BMS params
        public bool ReadPacketParams(byte address, byte functionCode, ref byte[] outParams)
        {

            byte[] CRC = new byte[2];

            if (bmsInterface.isOpen)
            {
                if (bmsInterface.DiscardOutBuffer() == CommunicationInterface.e_operationStatus.IOException) return false;
                if (bmsInterface.DiscardInBuffer() == CommunicationInterface.e_operationStatus.IOException) return false;

                byte[] outgoingMess = new byte[4];
                // Starts at 6 bytes. GetResponse then sets the final length from the reply's
                // function byte, or keeps 6 for codes outside its table.
                byte[] incomingbmsresponse = new byte[6];

                //Create packet to send
                outgoingMess[0] = address;
                outgoingMess[1] = functionCode;

                GetCRC(outgoingMess, ref CRC);
                //Set CRC
                outgoingMess[outgoingMess.Length - 2] = CRC[0];
                outgoingMess[outgoingMess.Length - 1] = CRC[1];

                try
                {
                    //2. Send the message to the port
                    if (bmsInterface.SendData(outgoingMess, outgoingMess.Length) == CommunicationInterface.e_operationStatus.IOException) return false;

                    //3. Get the response
                    if (!GetResponse(ref incomingbmsresponse))
                    {
                        enerbusStatus = "No response from BMS: ";
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    enerbusStatus = "Error in write event: " + ex.Message;
                    return false;
                }

                //4. Check CRC
                if (CheckResponse(incomingbmsresponse))
                {
                    enerbusStatus = "Read successful";
                    // The caller gets the whole frame, including address, function byte and CRC,
                    // so parameter bytes begin at the offset the reply format sets.
                    outParams = incomingbmsresponse;
                    return true;
                }
                else
                {
                    enerbusStatus = "CRC error";
                    return false;
                }
            }
            else
            {
                enerbusStatus = "Serial port not open";
                return false;
            }
        }

        public bool ReadTemperatures(byte address, ref byte[] temperatures)
        {
            // Function code 0x1B selects temperatures, read as one or more packets through
            // GetResponseUnknownLength.
            byte functionCode = 0x1B;
            byte[] list = new byte[64];
            byte[] CRC = new byte[2];

            if (bmsInterface.isOpen)
            {
                if (bmsInterface.DiscardOutBuffer() == CommunicationInterface.e_operationStatus.IOException) return false;
                if (bmsInterface.DiscardInBuffer() == CommunicationInterface.e_operationStatus.IOException) return false;

                byte[] outgoingMess = new byte[4];
                // The same array is reused for every packet. Its length from the previous packet
                // only sets how far the next read goes before the length byte at index 2 resizes
                // it.
                byte[] bytesFromPort = new byte[5];

                //Create packet to send
                outgoingMess[0] = address;
                outgoingMess[1] = functionCode;

                GetCRC(outgoingMess, ref CRC);
                //Set CRC
                outgoingMess[outgoingMess.Length - 2] = CRC[0];
                outgoingMess[outgoingMess.Length - 1] = CRC[1];

                byte packetsCouter = new byte();    // Have to get

                try
                {
                    //2. Send the message to the port
                    if (bmsInterface.SendData(outgoingMess, outgoingMess.Length) == CommunicationInterface.e_operationStatus.IOException) return false;

                    //3. Get the response
                    if (!GetResponseUnknownLength(ref bytesFromPort, ref packetsCouter))
                    {
                        enerbusStatus = "No response from BMS";
                        return false;
                    }

                    // Unlike ReadEvents, the result holds whole raw packets joined together, with
                    // each packet's header and CRC bytes included. A packet that fails its CRC
                    // ends the read as failed.
                    if (!CheckResponse(bytesFromPort))
                    {
                        enerbusStatus = "CRC error";
                        return false;
                    }
                    // Assigning rather than copying means list and bytesFromPort share the first
                    // packet's array until the next read resizes bytesFromPort into a new one.
                    list = bytesFromPort;

                    while (packetsCouter != 0)
                    {
                        //3. Get the response
                        if (!GetResponseUnknownLength(ref bytesFromPort, ref packetsCouter))
                        {
                            enerbusStatus = "No response from BMS";
                            return false;
                        }

                        //4. Check CRC
                        if (CheckResponse(bytesFromPort))
                        {
                            // Concat allocates a new array on every packet.
                            list = list.Concat(bytesFromPort).ToArray();
                            enerbusStatus = "Read successful";
                        }
                        else
                        {
                            enerbusStatus = "CRC error";
                            return false;
                        }
                    }
                    // Frame boundaries in the result can only be recovered from each frame's own
                    // length byte at header offset 2.
                    temperatures = list;
                }
                catch (Exception ex)
                {
                    enerbusStatus = "Error in read event: " + ex.Message;
                    return false;
                }
                return true;
            }
            else
            {
                enerbusStatus = "Serial port not open";
                return false;
            }
        }

        public bool ReadCellsVoltages(byte address, ref byte[] cellsVoltages)
        {
            // Function code 0x1C selects cell voltages. The read loop and joining of whole frames
            // work as in ReadTemperatures.
            byte functionCode = 0x1C;
            byte[] list = new byte[64];
            byte[] CRC = new byte[2];

            if (bmsInterface.isOpen)
            {
                if (bmsInterface.DiscardOutBuffer() == CommunicationInterface.e_operationStatus.IOException) return false;
                if (bmsInterface.DiscardInBuffer() == CommunicationInterface.e_operationStatus.IOException) return false;

                byte[] outgoingMess = new byte[4];
                byte[] bytesFromPort = new byte[5];

                //Create packet to send
                outgoingMess[0] = address;
                outgoingMess[1] = functionCode;

                GetCRC(outgoingMess, ref CRC);
                //Set CRC
                outgoingMess[outgoingMess.Length - 2] = CRC[0];
                outgoingMess[outgoingMess.Length - 1] = CRC[1];

                byte packetsCouter = new byte();    // Have to get

                try
                {
                    //2. Send the message to the port
                    if (bmsInterface.SendData(outgoingMess, outgoingMess.Length) == CommunicationInterface.e_operationStatus.IOException) return false;

                    //3. Get the response
                    if (!GetResponseUnknownLength(ref bytesFromPort, ref packetsCouter))
                    {
                        enerbusStatus = "No response from BMS";
                        return false;
                    }

                    // A CRC failure on the first packet ends the read before any continuation
                    // packet is read.
                    if (!CheckResponse(bytesFromPort))
                    {
                        enerbusStatus = "CRC error";
                        return false;
                    }
                    list = bytesFromPort;

                    while (packetsCouter != 0)
                    {
                        //3. Get the response
                        if (!GetResponseUnknownLength(ref bytesFromPort, ref packetsCouter))
                        {
                            enerbusStatus = "No response from BMS";
                            return false;
                        }

                        //4. Check CRC
                        if (CheckResponse(bytesFromPort))
                        {
                            list = list.Concat(bytesFromPort).ToArray();
                            enerbusStatus = "Read successful";
                        }
                        else
                        {
                            enerbusStatus = "CRC error";
                            return false;
                        }
                    }
                    // The caller gets every frame with its header and CRC, and is assigned only
                    // when all packets passed.
                    cellsVoltages = list;
                }
                catch (Exception ex)
                {
                    enerbusStatus = "Error in read event: " + ex.Message;
                    return false;
                }
                return true;
            }
            else
            {
                enerbusStatus = "Serial port not open";
                return false;
            }
        }

        //Read BMS settings values
        public bool GetSettingsValues(byte address, UInt16 regQuantity, byte setType, ref Int16[] vals)
        {
            // Function code 0x1D asks for regQuantity settings registers of type setType.
            byte functionCode = 0x1D;
            byte[] CRC = new byte[2];

            if (bmsInterface.isOpen)
            {
                if (bmsInterface.DiscardOutBuffer() == CommunicationInterface.e_operationStatus.IOException) return false;
                if (bmsInterface.DiscardInBuffer() == CommunicationInterface.e_operationStatus.IOException) return false;

                // Request layout: address, 0x1D, setType, register count high byte, register count
                // low byte, then CRC low and high bytes.
                byte[] outgoingMess = new byte[7];
                // Each register is two bytes, framed by 3 header bytes and 2 CRC bytes. For
                // example, 4 registers make a 13-byte reply. 0x1D is not in GetResponse's table,
                // so this length is kept unless the second byte is zero.
                byte[] answer = new byte[(regQuantity * 2) + 5];

                outgoingMess[0] = address;
                outgoingMess[1] = functionCode;
                outgoingMess[2] = setType;

                //Register quantity, high byte first
                outgoingMess[3] = (byte)((regQuantity & 0xFF00) >> 8);
                outgoingMess[4] = (byte)(regQuantity & 0xFF);

                GetCRC(outgoingMess, ref CRC);

                //Set CRC
                outgoingMess[outgoingMess.Length - 2] = CRC[0];
                outgoingMess[outgoingMess.Length - 1] = CRC[1];

                try
                {
                    //2. Send the message to the port
                    if (bmsInterface.SendData(outgoingMess, outgoingMess.Length) == CommunicationInterface.e_operationStatus.IOException) return false;

                    //3. Get the response
                    if (!GetResponse(ref answer))
                    {
                        enerbusStatus = "No response from BMS: ";
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    enerbusStatus = "Error in write event: " + ex.Message;
                    return false;
                }

                //4. Check CRC
                if (CheckResponse(answer))
                {
                    enerbusStatus = "Read successful";
                    // Buffer.BlockCopy counts offset and length in bytes even when the target is
                    // Int16[]. vals must therefore hold at least regQuantity elements, and each
                    // pair of bytes becomes one Int16 in the machine's byte order.
                    Buffer.BlockCopy(answer, 3, vals, 0, (answer.Length - 5));
                    return true;
                }
                else
                {
                    enerbusStatus = "CRC error";
                    return false;
                }
            }
            else
            {
                enerbusStatus = "Serial port not open";
                return false;
            }
        }

        /// <summary>
        /// versionType goes out directly as the function byte. The reply may span several packets,
        /// which are joined as whole frames before the version bytes are cut out.
        /// </summary>
        public bool ReadProductVersion(byte address, byte versionType, ref byte[] version)
        {
            byte[] list = new byte[64];
            byte[] CRC = new byte[2];

            if (bmsInterface.isOpen)
            {
                byte[] outgoingMess = new byte[4];
                byte[] bytesFromPort = new byte[5];

                //Create packet to send
                outgoingMess[0] = address;
                outgoingMess[1] = versionType;

                GetCRC(outgoingMess, ref CRC);
                //Set CRC
                outgoingMess[outgoingMess.Length - 2] = CRC[0];
                outgoingMess[outgoingMess.Length - 1] = CRC[1];

                // Here the buffers are cleared after the request is built, which is still before
                // anything is sent.
                if (bmsInterface.DiscardOutBuffer() == CommunicationInterface.e_operationStatus.IOException) return false;
                if (bmsInterface.DiscardInBuffer() == CommunicationInterface.e_operationStatus.IOException) return false;

                byte packetsCouter = new byte();    // Have to get

                try
                {
                    //2. Send the message to the port
                    if (bmsInterface.SendData(outgoingMess, outgoingMess.Length) == CommunicationInterface.e_operationStatus.IOException) return false;

                    //3. Get the response
                    if (!GetResponseUnknownLength(ref bytesFromPort, ref packetsCouter))
                    {
                        enerbusStatus = "No response from BMS";
                        return false;
                    }

                    //4. Check CRC
                    if (CheckResponse(bytesFromPort))
                    {
                        // On a good CRC, list holds the first frame, so offset 3 below points at
                        // its first data byte.
                        list = bytesFromPort;
                    }
                    else
                    {
                        enerbusStatus = "CRC error";
                        return false;
                    }

                    while (packetsCouter != 0)   //Waiting for N packets
                    {
                        //3. Get the response
                        if (!GetResponseUnknownLength(ref bytesFromPort, ref packetsCouter))
                        {
                            enerbusStatus = "No response from BMS";
                            return false;
                        }

                        //4. Check CRC
                        if (CheckResponse(bytesFromPort))
                        {
                            list = list.Concat(bytesFromPort).ToArray();
                            enerbusStatus = "Read successful";
                        }
                        else
                        {
                            enerbusStatus = "CRC error";
                            return false;
                        }
                    }

                    // 0x1E gives 5 version bytes and 0x1F gives 7. Any other versionType also gets
                    // 5.
                    byte length = 0x05; // version
                    if (versionType == 0x1E) length = 0x05;
                    else if (versionType == 0x1F) length = 0x07;

                    // Resizing through ref gives the caller a new array of exactly the version
                    // length. If version is null on entry, a new array is created.
                    Array.Resize(ref version, length);

                    // Copies from the first frame's data area. This needs at least 3 + length
                    // bytes in the joined list, or BlockCopy throws, and the catch below turns
                    // that into a false return.
                    Buffer.BlockCopy(list, 3, version, 0, length);
                }
                catch (Exception ex)
                {
                    enerbusStatus = "Error in read event: " + ex.Message;
                    return false;
                }
                return true;
            }
            else
            {
                enerbusStatus = "Serial port not open";
                return false;
            }
        }
    }
}
