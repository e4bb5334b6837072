/*
 * Builds and parses the framed packets of a firmware-update exchange with a battery management
 * unit and runs each request/response step over a shared CommunicationInterface. Every outgoing
 * packet is made the same way: AddDataLinkHeader writes 8 bytes, AddTransportHeader writes 8 more,
 * AddData appends any payload, and AddCRC trims the buffer and appends a two-byte checksum.
 * Incoming packets are read byte by byte into a fixed-size array, checked with CheckResponseCRC,
 * and then decoded by the Get* field readers, which look for fixed prefix bits in each byte pair.
 * Each step method reports its outcome as a bool and leaves a text in zalvatiaStatus, which
 * GetZalvatiaStatus returns.
 */
using System;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using CommonZALVATIAStuff;

namespace Battery_Insider
{
    class ZalvatiaProtocol
    {
        #region Constants

        /// <summary>
        /// Ready and done packets are the 16 header bytes plus 2 CRC bytes; a firmware-started
        /// packet is 6 bytes plus CRC, enough to hold the command ID at bytes 4 and 5.
        /// </summary>
        const byte READY_RESPONSE_LENGTH = 18;
        const byte DONE_RESPONSE_LENGTH = 18;
        const byte FW_STARTED_RESPONSE_LENGTH = 8;

        /// <summary>
        /// Each two-byte link field carries 0xA0 in the top three bits of its first byte and 0x40
        /// in those of its second. Each pack-count field carries 0x80 and 0x40 in the top two bits.
        /// The readers compare these bits to reject bytes that are out of place.
        /// </summary>
        const byte PREFIX_LINK0 = 0x60;
        const byte PREFIX_LINK1 = 0xA0;
        const byte PREFIX_LINK2 = 0x40;
        const byte PREFIX_TRANS0 = 0x80;
        const byte PREFIX_TRANS1 = 0x40;

        const byte NACK_LSB_NIBBLE = 0x00;

        /// <summary>
        /// Holds the outcome text of the last step that set it. Early returns after a failed buffer
        /// discard, send or read leave it unchanged, so it can still show an earlier call's text.
        /// </summary>
        public string zalvatiaStatus;

        #endregion

        /// <summary>
        /// Every step except SendFirmReq both writes and reads through this interface; SendFirmReq
        /// writes to a SerialPort but still reads its reply here.
        /// </summary>
        CommunicationInterface bmsInterface;

        public ZalvatiaProtocol(ref CommunicationInterface intfc)
        {
            bmsInterface = intfc;
        }

        ~ZalvatiaProtocol()
        {
        }

        /// <summary>
        /// Computes a bitwise, reflected CRC-16 with polynomial 0xA001 and start value 0xFFFF over
        /// all but the last two bytes. The message therefore has to end with two slots that are
        /// reserved for the CRC or already hold it.
        /// </summary>
        private static void GetCRC(byte[] message, ref byte[] CRC)
        {
            ushort crc = 0xFFFF;
            byte hi = 0xFF;
            byte lo = 0xFF;
            // The loop stops two bytes short, so a received packet can be checked over the same
            // bytes that were summed when it was built. For an array of exactly 2 bytes, nothing
            // is summed and the result stays 0xFFFF.
            for (int i = 0; i < message.Length - 2; i++)
            {
                crc ^= message[i];
                for (int j = 0; j < 8; j++)
                {
                    ushort lsb = (ushort)(crc & (ushort)0x01);
                    crc = (ushort)((crc >> 1) & (ushort)0x7fff);
                    // When the bit shifted out was 1, the polynomial is XORed in; eight rounds per
                    // byte consume all of its bits.
                    if (lsb == (ushort)0x01)
                    {
                        crc ^= (ushort)0xa001;
                    }
                }
            }

            // The low byte goes into CRC[0] and is written first on the wire, and CheckResponseCRC
            // expects that same order.
            CRC[1] = hi = (byte)((crc >> 8) & 0xFF);
            CRC[0] = lo = (byte)(crc & 0xFF);
        }

        /// <summary>
        /// Returns the low nibble of byte 0, but only if its high nibble is 0x6 and byte 1 is its
        /// exact complement. A bad prefix also returns 0, so it looks the same as a real nibble of
        /// 0. A header built here gives 0x6C, so the result is 0x0C.
        /// </summary>
        public static byte GetLinkInfoPrefix(byte[] response)
        {
            if (((response[0] & 0xF0) == PREFIX_LINK0) && (response[0] == (byte)~(response[1])))
            {
                return (byte)(response[0] & 0x0f);
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Rebuilds the 10-bit source ID from the low 5 bits of bytes 2 and 3, with byte 2 as the
        /// low half. Unlike the command and info fields, it does not check a complement.
        /// </summary>
        public static byte GetLinkSourceID(byte[] response)
        {
            if (((response[2] & 0xe0) == PREFIX_LINK1) && ((response[3] & 0xe0) == PREFIX_LINK2))
            {
                return (byte)((response[2] & 0x1f) | ((response[3] & 0x1f) << 5));
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Maps the low 6 bits of byte 16, the first byte after the 16 header bytes, to fixed text.
        /// Codes 9 to 63 give "Unknown status".
        /// </summary>
        public static string GetStatusString(byte[] response)
        {
            int status_code = 0;
            string response_string = null;

            // The response must be at least 17 bytes long, or this index throws.
            status_code = response[16] & 0x3f;

            switch (status_code)
            {
                case 0:
                    response_string = "Status : OK";
                    break;
                case 1:
                    response_string = "Header Size Error";
                    break;
                case 2:
                    response_string = "Other packet size error";
                    break;
                case 3:
                    response_string = "Header CRC does not matches ~CRC";
                    break;
                case 4:
                    response_string = "Header CRC calculated mismatch";
                    break;
                case 5:
                    response_string = "Error Flash Size";
                    break;
                case 6:
                    response_string = "Invalid firmware size";
                    break;
                case 7:
                    response_string = "Firmware CRC does not matches ~CRC";
                    break;
                case 8:
                    response_string = "Firmware CRC calculated mismatch";
                    break;
                default:
                    response_string = "Unknown status";
                    break;
            }

            return response_string;
        }

        /// <summary>
        /// Decodes bytes 6 and 7 the same way as the source ID. For example, 0xA5 and 0x41 pass the
        /// prefix checks and give 5 | (1 &lt;&lt; 5) = 37.
        /// </summary>
        public byte GetLinkTargetID(byte[] response)
        {
            if ((((response[6] & 0xe0) == PREFIX_LINK1) && (response[7] & 0xe0) == PREFIX_LINK2))
            {
                return (byte)((response[6] & 0x1f) | ((response[7] & 0x1f) << 5));
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Requires the link prefixes and also that byte 5 is the complement of byte 4. Only then
        /// does it return the low 5 bits of byte 4, so command IDs range from 0 to 31.
        /// </summary>
        private byte GetCommandID(byte[] response)
        {
            if (((response[4] & 0xe0) == PREFIX_LINK1) && ((response[5] & 0xe0) == PREFIX_LINK2) && (response[4] == (byte)~(response[5])))
            {
                return (byte)(response[4] & 0x1f);
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Reads the 5-bit payload type from byte 8 when bytes 8 and 9 have the link prefixes. A
        /// failed check returns 0, so a type of 0 and a bad frame cannot be told apart.
        /// </summary>
        private byte GetPayloadType(byte[] response)
        {
            if (((response[8] & 0xe0) == PREFIX_LINK1) && ((response[9] & 0xe0) == PREFIX_LINK2)
                       && (response.Length > 6))
            {
                return (byte)(response[8] & 0x1f);
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Decodes the 10-bit payload length from bytes 10 and 11, low half first, and returns it
        /// as a byte.
        /// </summary>
        public byte GetPayloadLen(byte[] response)
        {
            if (((response[10] & 0xe0) == PREFIX_LINK1) && ((response[11] & 0xe0) == PREFIX_LINK2))
            {
                return (byte)((response[10] & 0x1f) | ((response[11] & 0x1f) << 5));
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Each byte holds 6 bits of the count. For example, 0xA4 and 0x41 pass the 0x80 and 0x40
        /// checks and give 36 | (1 &lt;&lt; 6) = 100.
        /// </summary>
        public byte GetTotalPacks(byte[] response)
        {
            if (((response[12] & 0xc0) == PREFIX_TRANS0) && ((response[13] & 0xc0) == PREFIX_TRANS1))
            {
                return (byte)((response[12] & 0x3f) | ((response[13] & 0x3f) << 6));
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Uses the same 6-bit split as GetTotalPacks, applied to bytes 14 and 15.
        /// </summary>
        public byte GetCurrentPack(byte[] response)
        {
            if (((response[14] & 0xc0) == PREFIX_TRANS0) && ((response[15] & 0xc0) == PREFIX_TRANS1))
            {
                return (byte)((response[14] & 0x3f) | ((response[15] & 0x3f) << 6));
            }
            else
            {
                return 0;
            }
        }

        public string GetZalvatiaStatus()
        {
            return zalvatiaStatus;
        }

        /// <summary>
        /// Writes 8 bytes at message[bytesAdded] and advances bytesAdded by 8. Each value is split
        /// across a byte pair that carries the fixed prefix bits. The caller's buffer needs at
        /// least 8 free bytes from that index.
        /// </summary>
        public static void AddDataLinkHeader(byte commandID, int sourceID, int targetID, ref byte[] message, ref int bytesAdded)
        {
            byte sid_msb = 0;
            byte prot_flags = 0;
            byte hdr1 = PREFIX_LINK0;
            byte hdr2 = PREFIX_LINK1;
            byte hdr3 = PREFIX_LINK1;

            int expl_bid = 1;
            bool res = true;
            bool isResp = false;
            bool isReq = false;

            // The four flag sources are fixed locals, so prot_flags always ends up as 0x08 | 0x04
            // = 0x0C.
            if (expl_bid != 0) prot_flags |= (byte)(0x08);
            else prot_flags = (byte)(prot_flags & 0xF7);

            if (res) prot_flags |= (byte)(0x04);
            else prot_flags = (byte)(prot_flags & 0xFB);

            if (isReq) prot_flags |= (byte)(0x02);
            else prot_flags = (byte)(prot_flags & 0xFD);

            if (isResp) prot_flags |= (byte)(0x01);
            else prot_flags = (byte)(prot_flags & 0xFE);

            // With hdr1 = 0x60 this gives 0x6C, followed by 0x93 as its complement;
            // GetLinkInfoPrefix checks that pair.
            sid_msb = (byte)((hdr1 & 0xF0) | (byte)(prot_flags & 0x0F));

            message[bytesAdded++] = sid_msb;
            message[bytesAdded++] = (byte)~sid_msb;
            // The source ID is split into two 5-bit halves, which fixes its range at 0 to 1023.
            // The second byte takes ~0xA0 & 0xE0 = 0x40 as its prefix. For source 0 the pair is
            // 0xA0, 0x40.
            message[bytesAdded++] = (byte)((sourceID & 0x001F) | hdr2);
            message[bytesAdded++] = (byte)(((sourceID >> 5) & 0x001F) | ((~hdr2) & 0xe0));
            // The command byte and its complement fill bytes 4 and 5. Because the complement of
            // 0xA0 | c has 0x40 in its top three bits, GetCommandID's prefix test and complement
            // test both pass.
            byte bid_lsb = (byte)((commandID & 0x1f) | hdr3);
            message[bytesAdded++] = bid_lsb;
            message[bytesAdded++] = (byte)~bid_lsb;
            message[bytesAdded++] = (byte)((targetID & 0x001F) | hdr3);
            message[bytesAdded++] = (byte)(((targetID >> 5) & 0x001F) | (byte)((~hdr3) & 0xe0));
        }

        /// <summary>
        /// Appends 8 more bytes after the link header. The payload type and its complement go at
        /// bytes 8 and 9, the length at 10 and 11, the total pack count at 12 and 13, and the
        /// current pack number at 14 and 15.
        /// </summary>
        public static void AddTransportHeader(byte payloadType, int payloadLength, int totalPacks, int currentPack, ref byte[] message, ref int bytesAdded)
        {
            byte hdr1 = PREFIX_LINK1;
            byte hdr2 = PREFIX_TRANS0;

            byte ptype_lsb = (byte)((payloadType & 0x1f) | hdr1);

            message[bytesAdded++] = ptype_lsb;
            message[bytesAdded++] = (byte)~ptype_lsb;
            // The length is kept in 10 bits, so only values from 0 to 1023 survive the two masks.
            message[bytesAdded++] = (byte)((payloadLength & 0x1f) | hdr1);
            message[bytesAdded++] = (byte)(((payloadLength >> 5) & 0x1f) | ((byte)(~hdr1) & 0xe0));
            // The pack numbers use 6-bit halves with prefixes 0x80 and ~0x80 & 0xC0 = 0x40. For
            // example, 100 becomes 0xA4, 0x41, which GetTotalPacks decodes back to 100.
            message[bytesAdded++] = (byte)((totalPacks & 0x3f) | hdr2);
            message[bytesAdded++] = (byte)(((totalPacks >> 6) & 0x3f) | ((byte)(~hdr2) & 0xc0));
            message[bytesAdded++] = (byte)((currentPack & 0x3f) | hdr2);
            message[bytesAdded++] = (byte)(((currentPack >> 6) & 0x3f) | ((byte)(~hdr2) & 0xc0));
        }

        /// <summary>
        /// Copies the payload byte for byte after the headers. A null array adds nothing. The bytes
        /// must fit within the message array, or the index throws.
        /// </summary>
        public void AddData(byte[] data, ref byte[] message, ref int bytesAdded)
        {
            if (data != null)
                foreach (var item in data)
                {
                    message[bytesAdded++] = item;
                }
        }

        /// <summary>
        /// Must be the last step in building a packet, because it sets the array's final length.
        /// </summary>
        public static void AddCRC(ref byte[] message, ref int bytesAdded)
        {
            byte[] crc = new byte[2];
            // The resize trims the fixed-size build buffer to the written bytes plus 2. GetCRC
            // then covers exactly those bytes, and the full array can be sent as is. For a 16-byte
            // header, the array becomes 18 long.
            Array.Resize(ref message, bytesAdded + 2);
            GetCRC(message, ref crc);
            message[bytesAdded++] = crc[0];
            message[bytesAdded++] = crc[1];
        }

        /// <summary>
        /// Sends a firmware-update request with no payload and one pack, then waits for an
        /// ACK_LENGTH-byte acknowledgement. It reports true only for an acknowledgement from
        /// slaveAddr.
        /// </summary>
        public bool SendFirmReq(SerialPort sp, int slaveAddr, TextBox txt)
        {
            byte[] message = new byte[CommonConstants.MAX_FIRMWARE_PACKET];
            byte[] response = new byte[CommonConstants.ACK_LENGTH];

            int frwrPayload = 0;
            int frwrBytesAdded = 0;
            int frwrTransPktCount = 1;
            int frwrTransCurPktCount = 1;

            if (sp.IsOpen)
            {
                // Stale bytes are discarded before sending, so the reply read below is not mixed
                // with earlier traffic.
                sp.DiscardOutBuffer();
                sp.DiscardInBuffer();

                AddDataLinkHeader((byte)commandID.FirmwareUpdate, 0, slaveAddr, ref message, ref frwrBytesAdded);
                AddTransportHeader((byte)payloadFirmType.FirmUpdateReq, frwrPayload, frwrTransPktCount, frwrTransCurPktCount, ref message, ref frwrBytesAdded);
                AddCRC(ref message, ref frwrBytesAdded);

                try
                {
                    // The request goes straight to the SerialPort, but the reply is read through
                    // bmsInterface with GetResponse. That read takes the first byte as it arrives
                    // and does not skip a leading zero.
                    sp.Write(message, 0, message.Length);
                    if (GetResponse(ref response) == false)
                    {
                        zalvatiaStatus = "No response from BMS";
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    zalvatiaStatus = "Error in write event: " + ex.Message;
                    return false;
                }

                // The reply is accepted only when its CRC matches, its info nibble equals
                // ACK_LSB_NIBBLE, and its source ID equals slaveAddr cast to a byte.
                if (CheckResponseCRC(response) && GetLinkInfoPrefix(response) == CommonConstants.ACK_LSB_NIBBLE && GetLinkSourceID(response) == (byte)slaveAddr)
                {
                    zalvatiaStatus = "Write successful";
                    return true;
                }
                else
                {
                    // This single text is used whether the CRC, the acknowledgement nibble or the
                    // source ID failed.
                    zalvatiaStatus = "CRC error";
                    return false;
                }
            }
            else
            {
                zalvatiaStatus = "Serial port not open";
                return false;
            }
        }

    /// <summary>
    /// To Get the Status (Basically to check Transaction Success or Failure)
    /// </summary>
        public bool SendStatusReq(int slaveAddr, ref string status)
        {
            // Runs two reads after one send: first an acknowledgement for the CPU-status request,
            // then a separate status packet whose byte 16 is turned into text through the status
            // out parameter.
            byte[] message = new byte[CommonConstants.MAX_FIRMWARE_PACKET];
            byte[] response = new byte[CommonConstants.ACK_LENGTH];
            int frwrPayload = 0;
            int frwrBytesAdded = 0;
            int frwrTransPktCount = 1;
            int frwrTransCurPktCount = 1;

            if (bmsInterface.isOpen)
            {
                AddDataLinkHeader((byte)commandID.FirmwareUpdate, 0, slaveAddr, ref message, ref frwrBytesAdded);
                AddTransportHeader((byte)payloadFirmType.FirmCPUStatus, frwrPayload, frwrTransPktCount, frwrTransCurPktCount, ref message, ref frwrBytesAdded);
                AddCRC(ref message, ref frwrBytesAdded);

                // Failed discards and sends return false without setting zalvatiaStatus.
                if (bmsInterface.DiscardOutBuffer() == CommunicationInterface.e_operationStatus.IOException
                || bmsInterface.DiscardInBuffer() == CommunicationInterface.e_operationStatus.IOException)
                {
                    return false;
                }

                try
                {
                    if (bmsInterface.SendData(message, message.Length) == CommunicationInterface.e_operationStatus.IOException)
                    {
                        return false;
                    }

                    // A leading zero byte, if present, is dropped before the acknowledgement is
                    // collected.
                    if (GetResponseSkippingLeadingZero(ref response) == false)
                    {
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    zalvatiaStatus = "Error in write event: " + ex.Message;
                    return false;
                }

                if (CheckResponseCRC(response) && GetLinkInfoPrefix(response) == CommonConstants.ACK_LSB_NIBBLE && GetLinkSourceID(response) == (byte)slaveAddr)
                {
                    zalvatiaStatus = "Write successful";

                    // The second packet is read with a timeout of 2000; the acknowledgement used
                    // whatever timeout was set before.
                    if (bmsInterface.SetReadTimeout(2000) == CommunicationInterface.e_operationStatus.IOException)
                    {
                        return false;
                    }

                    // The resize keeps the first six bytes, but GetResponseSkippingLeadingZero then
                    // overwrites the array from index 0 or 1.
                    Array.Resize(ref response, CommonConstants.STATUS_LENGTH);

                    // Reads the status packet into the resized array, whose length decides how
                    // many bytes are awaited and where the CRC is taken from.
                    if (GetResponseSkippingLeadingZero(ref response) == false)
                    {
                        return false;
                    }

                    if (CheckResponseCRC(response))
                    {
                        // Only a packet whose CRC matches is decoded; zalvatiaStatus still says
                        // "Write successful" whether or not this later phase succeeds.
                        status = GetStatusString(response);
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    // An ACK failure and a NACK share this text.
                    zalvatiaStatus = "CRC error or got NACK";
                    return false;
                }
            }
            else
            {
                zalvatiaStatus = "Serial port not open";
                return false;
            }

            
        }

        /// <summary>
        /// Waits for an unsolicited 18-byte ready packet. The timeout is set first, so the byte
        /// reads in GetResponseSkippingLeadingZero use it.
        /// </summary>
        public bool GetReadyResponse(int timeout)
        {
            byte[] response = new byte[READY_RESPONSE_LENGTH];

            if (bmsInterface.SetReadTimeout(timeout) == CommunicationInterface.e_operationStatus.IOException)
            {
                return false;
            }

            try
            {
                if (GetResponseSkippingLeadingZero(ref response) == false)
                {
                    return false;
                }

                if (CheckResponseCRC(response))
                {
                    // Both the payload type and the command ID must match; either one failing
                    // counts as a bad format, even though the CRC was good.
                    if (GetPayloadType(response) == (byte)payloadFirmType.FirmBMSReady && GetCommandID(response) == (byte)commandID.FirmwareUpdate)
                    {
                        zalvatiaStatus = "Ready Packet Received";
                        return true;
                    }
                    else
                    {
                        zalvatiaStatus = "Bad Packet Format";
                        return false;
                    }
                }
                else
                {
                    zalvatiaStatus = "CRC error";
                    return false;
                }
            }
            catch (Exception e)
            {
                // Exceptions from the read show a modal message box and then turn into a false
                // return, with zalvatiaStatus left unchanged.
                MessageBox.Show(e.Message, "Warning...");
                return false;
            }
        }

        /// <summary>
        /// Sends one firmware data packet, carrying its pack number out of totalPacks, and waits
        /// for its acknowledgement.
        /// </summary>
        public bool SendFirmData(int slaveAddr, byte[] dataToSend, int totalPacks, int currentPack, TextBox tBoxT, TextBox tBoxR)
        {
            byte[] message = new byte[CommonConstants.MAX_FIRMWARE_PACKET];
            byte[] response = new byte[CommonConstants.ACK_LENGTH];
            int tempBytesAdded = 0;

            if (bmsInterface.isOpen)
            {
                AddDataLinkHeader((byte)commandID.FirmwareUpdate, 0, slaveAddr, ref message, ref tempBytesAdded);
                // The data length is read here before AddData's null check, so dataToSend must not
                // be null. Its length must also fit the 10-bit field, from 0 to 1023.
                AddTransportHeader((byte)payloadFirmType.FirmData, dataToSend.Length, totalPacks, currentPack, ref message, ref tempBytesAdded);
                AddData(dataToSend, ref message, ref tempBytesAdded);
                AddCRC(ref message, ref tempBytesAdded);

                if (bmsInterface.DiscardOutBuffer() == CommunicationInterface.e_operationStatus.IOException
                    || bmsInterface.DiscardInBuffer() == CommunicationInterface.e_operationStatus.IOException)
                {
                    return false;
                }

                try
                {
                    if (bmsInterface.SendData(message, message.Length) == CommunicationInterface.e_operationStatus.IOException)
                    {
                        return false;
                    }

                    // The acknowledgement is read without skipping a leading zero, unlike the
                    // status and reset steps.
                    if (GetResponse(ref response) == false)
                    {
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    zalvatiaStatus = "Error in write event: " + ex.Message;
                    return false;
                }

                if (CheckResponseCRC(response) && GetLinkInfoPrefix(response) == CommonConstants.ACK_LSB_NIBBLE && GetLinkSourceID(response) == (byte)slaveAddr)
                {
                    zalvatiaStatus = "Write successful";
                    return true;
                }
                else
                {
                    zalvatiaStatus = "CRC error";
                    return false;
                }
            }
            else
            {
                zalvatiaStatus = "Serial port not open";
                return false;
            }
        }

        /// <summary>
        /// Waits for an 8-byte packet whose CRC covers its first 6 bytes, and accepts it when the
        /// command ID at bytes 4 and 5 is SystemStarted.
        /// </summary>
        public bool GetFWStartedResponse(int timeout)
        {
            byte[] response = new byte[FW_STARTED_RESPONSE_LENGTH];

            if (bmsInterface.SetReadTimeout(timeout) == CommunicationInterface.e_operationStatus.IOException)
            {
                return false;
            }

            try
            {
                if (GetResponseSkippingLeadingZero(ref response) == false)
                {
                    return false;
                }

                if (CheckResponseCRC(response))
                {
                    // Only the command is checked here, so the payload-type bytes are not part of
                    // this short packet.
                    if (GetCommandID(response) == (byte)commandID.SystemStarted)
                    {
                        zalvatiaStatus = "FW Started Packet Received";
                        return true;
                    }
                    else
                    {
                        zalvatiaStatus = "Bad Packet Format";
                        return false;
                    }
                }
                else
                {
                    zalvatiaStatus = "CRC error";
                    return false;
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, "Warning...");
                return false;
            }
        }

        /// <summary>
        /// Waits for an 18-byte done packet. It accepts the packet on its payload type alone and
        /// does not check the command ID.
        /// </summary>
        public bool GetDoneResponse(int timeout)
        {
            byte[] response = new byte[DONE_RESPONSE_LENGTH];

            if (bmsInterface.SetReadTimeout(timeout) == CommunicationInterface.e_operationStatus.IOException)
            {
                return false;
            }

            try
            {
                if (GetResponseSkippingLeadingZero(ref response) == false)
                {
                    return false;
                }

                if (CheckResponseCRC(response))
                {
                    if (GetPayloadType(response) == (byte)payloadFirmType.FirmDone)
                    {
                        zalvatiaStatus = "Done Packet Received";
                        return true;
                    }
                    else
                    {
                        zalvatiaStatus = "Bad Packet Format";
                        return false;
                    }
                }
                else
                {
                    zalvatiaStatus = "CRC error";
                    return false;
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, "Warning...");
                return false;
            }
        }

        /// <summary>
        /// Sends a CPU-reset request and waits for an acknowledgement from slaveAddr, following the
        /// same pattern as SendFirmReq.
        /// </summary>
        public bool SendTargetReset(int slaveAddr)
        {
            byte[] message = new byte[CommonConstants.MAX_FIRMWARE_PACKET];
            byte[] response = new byte[CommonConstants.ACK_LENGTH];
            int frwrPayload = 0;
            int frwrBytesAdded = 0;
            int frwrTransPktCount = 1;
            int frwrTransCurPktCount = 1;

            if (bmsInterface.isOpen)
            {
                // Here the buffers are cleared before the packet is built. The other senders build
                // first, but the bytes on the wire are the same.
                if (bmsInterface.DiscardOutBuffer() == CommunicationInterface.e_operationStatus.IOException
                       || bmsInterface.DiscardInBuffer() == CommunicationInterface.e_operationStatus.IOException)
                {
                    return false;
                }

                AddDataLinkHeader((byte)commandID.FirmwareUpdate, 0, slaveAddr, ref message, ref frwrBytesAdded);
                AddTransportHeader((byte)payloadFirmType.FirmCPUReset, frwrPayload, frwrTransPktCount, frwrTransCurPktCount, ref message, ref frwrBytesAdded);
                AddCRC(ref message, ref frwrBytesAdded);

                try
                {
                    if (bmsInterface.SendData(message, message.Length) == CommunicationInterface.e_operationStatus.IOException)
                    {
                        return false;
                    }
                    if (GetResponseSkippingLeadingZero(ref response) == false)
                    {
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    zalvatiaStatus = "Error in write event: " + ex.Message;
                    return false;
                }

                if (CheckResponseCRC(response) && GetLinkInfoPrefix(response) == CommonConstants.ACK_LSB_NIBBLE && GetLinkSourceID(response) == (byte)slaveAddr)
                {
                    zalvatiaStatus = "Write successful";
                    return true;
                }
                else
                {
                    zalvatiaStatus = "CRC error or got NACK";
                    return false;
                }
            }
            else
            {
                zalvatiaStatus = "Serial port not open";
                return false;
            }
        }

        /// <summary>
        /// Recomputes the CRC over all but the last two bytes and compares it with those two bytes,
        /// low byte first. The array must hold at least 2 bytes.
        /// </summary>
        public static bool CheckResponseCRC(byte[] response)
        {
            byte[] crc = new byte[2];
            GetCRC(response, ref crc);

            // Any trailing bytes beyond the expected packet length are never read, but a frame
            // that is shifted by even one byte fails here.
            if ((crc[0] == response[response.Length - 2]) && (crc[1] == response[response.Length - 1]))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// To check the written data (Only to the extent of length of the sent data)
        /// </summary>
        private bool GetResponse(ref byte[] response)
        {
            CommunicationInterface.e_operationStatus status = CommunicationInterface.e_operationStatus.NotSet;
            // Fills the array with exactly response.Length reads, one byte at a time. It stops
            // early only on a closed port, an I/O error, an abort or a timeout limit; any other
            // status counts as a byte read.
            for (int i = 0; i < response.Length; i++)
            {
                status = bmsInterface.ReadByte(ref response[i]);
                // A failed read returns false and leaves a partly filled array; callers discard
                // it.
                if (status == CommunicationInterface.e_operationStatus.PortClosed
                    || status == CommunicationInterface.e_operationStatus.IOException
                    || status == CommunicationInterface.e_operationStatus.OperationAborted
                    || status == CommunicationInterface.e_operationStatus.TimeoutsCountReached)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// To check the written data (Fixed length, extra data may be there for which CRC check will fail)
        /// </summary>
        private bool GetResponseSkippingLeadingZero(ref byte[] response)
        {
            // Handles a reply that may begin with one extra zero byte by overwriting it, so the
            // packet still lands at index 0.
            int i = 0;
            CommunicationInterface.e_operationStatus status = CommunicationInterface.e_operationStatus.NotSet;

            status = bmsInterface.ReadByte(ref response[0]);
            if (status == CommunicationInterface.e_operationStatus.PortClosed
                    || status == CommunicationInterface.e_operationStatus.IOException
                    || status == CommunicationInterface.e_operationStatus.OperationAborted
                    || status == CommunicationInterface.e_operationStatus.TimeoutsCountReached)
            {
                return false;
            }

            // For example, incoming 00 6C 93 … first stores 00 at index 0, then writes 6C over it.
            // If the first byte is 6C, it is kept and reading continues at index 1. Only one zero
            // is dropped; a second zero stays at index 0.
            if (response[0] == 0)
            {
                i = 0;
            }
            else
            {
                i = 1;
            }

			// The loop reads until the array is full, so the packet length is the array's length.
			while (i < response.Length)
            {
                status = bmsInterface.ReadByte(ref response[i]);
                if (status == CommunicationInterface.e_operationStatus.PortClosed
                    || status == CommunicationInterface.e_operationStatus.IOException
                    || status == CommunicationInterface.e_operationStatus.OperationAborted
                    || status == CommunicationInterface.e_operationStatus.TimeoutsCountReached)
                {
                    return false;
                }
                i++;
            }
            return true;
        }
    }
}
