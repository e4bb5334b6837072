using System;
using System.Windows.Media;
using System.Linq;
using System.Net.WebSockets;
using System.Reflection.Emit;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.IO.Ports;
using System.Drawing.Text;

namespace Battery_Insider
{
  /// <summary>
  /// This class impliments the actual Modbus protocol, using a CommunicationInterface object reference (bmsInterface) to send and receive bytes over the physical interface
  /// </summary>
  class Modbus
  {
    public CommunicationInterface bmsInterface;

    private string modbusStatus;
    private bool portStatus;

    /// <summary>
    /// constructor 
    /// </summary>
    /// <param name="intfc">serial interface object reference</param>
    public Modbus(ref CommunicationInterface intfc)
    {
      bmsInterface = intfc;
    }

    /// <summary>
    /// destructor
    /// </summary>
    ~Modbus()
    {
    }

    /// <summary>
    /// gets the status of the underlying serial interface
    /// </summary>
    public bool getPortStatus
    {
      get
      {
        return portStatus = bmsInterface.isOpen;
      }
    }

    /// <summary>
    /// gets the name of the first good correct port we know of
    /// </summary>
    /// <returns>a string with the port number or null member</returns>
    public string GetPort()
    {
      return (bmsInterface.goodPort);
    }

    /////////////////////////////////////////////////////////////////////////////////////////
    /// <summary>
    /// open the port
    /// </summary>
    /// <param name="name">port name</param>
    /// <returns></returns>
    public bool Open(string name)
    {
      return true;
    }

    //////////////////////////////////////////////////////////////////////////////////////////
    /// <summary>
    /// close the port
    /// </summary>
    /// <returns></returns>
    public bool Close()
    {
      return true;
    }

    /// <summary>
    /// calculate CRC for modbus message
    /// </summary>
    /// <param name="message">the message to calculate the CRC for</param>
    /// <param name="CRC">the calculated CRC</param>
    public static void GetCRC(byte[] message, ref byte[] CRC)
    {
      // Standard Modbus CRC-16: start at 0xFFFF, reflected polynomial 0xA001, low byte sent first.
      // The last two bytes of message are skipped because they are the CRC slot, so message must
      // be at least 2 bytes long and already sized to its final length.
      ushort CRCFull = 0xFFFF;
      byte CRCHigh = 0xFF, CRCLow = 0xFF;

      for (int i = 0; i < (message.Length) - 2; i++)
      {
        CRCFull = (ushort)(CRCFull ^ message[i]);

        for (int j = 0; j < 8; j++)
        {
          ushort CRCLSB = (ushort)(CRCFull & 0x0001);
          // The mask keeps the shift logical, so no sign bit can creep in from the top.
          CRCFull = (ushort)((CRCFull >> 1) & 0x7FFF);

          if (CRCLSB == 1)
          {
            CRCFull = (ushort)(CRCFull ^ 0xA001);
          }
        }
      }

      // CRC[0] gets the low byte and CRC[1] the high byte, matching the low-byte-first order
      // callers write into the frame tail.
      CRC[1] = CRCHigh = ((byte)((CRCFull >> 8) & 0xFF));
      CRC[0] = CRCLow = ((byte)(CRCFull & 0xFF));
    }

    /// <summary>
    /// build standard modbus message
    /// </summary>
    /// <param name="address">dest. address</param>
    /// <param name="type">message type</param>
    /// <param name="start">starting register</param>
    /// <param name="registers">registers to access</param>
    /// <param name="message">message to send/ has received</param>
    public void BuildMessage(byte address, byte type, ushort start, ushort registers, ref byte[] message)
    {
      byte[] CRC = new byte[2];

      message[0] = address;
      message[1] = type;
      // Start and register count are big-endian here, unlike the little-endian payloads built for
      // function codes 7, 9 and 11/13.
      message[2] = (byte)(start >> 8);
      message[3] = (byte)start;
      message[4] = (byte)(registers >> 8);
      message[5] = (byte)registers;

      GetCRC(message, ref CRC);
      // Writing the CRC after GetCRC relies on GetCRC ignoring these two bytes, so any old content
      // in them does not matter.
      message[(message.Length) - 2] = CRC[0];
      message[(message.Length) - 1] = CRC[1];
    }

    /// <summary>
    /// build special Battery_insider message 
    /// </summary>
    /// <param name="address">dest. address</param>
    /// <param name="type">message type</param>
    /// <param name="registers">registers to access</param>
    /// <param name="message">message to send/ has received</param>
    public void BuildMessage_extended13(byte address, byte type, byte registers, ref byte[] message)
    {
      byte[] CRC = new byte[2];

      message[0] = address;
      message[1] = type;
      // The device expects a byte count, so a register count above 127 wraps around in this byte.
      message[2] = (byte)(registers * 2);

      GetCRC(message, ref CRC);
      message[(message.Length) - 2] = CRC[0];
      message[(message.Length) - 1] = CRC[1];
    }

    /// <summary>
    /// check CRC of received data
    /// </summary>
    /// <param name="response">message to check</param>
    public static bool CheckResponse(byte[] response)
    {
      byte[] CRC = new byte[2];

      GetCRC(response, ref CRC);

      // A CRC mismatch only yields false; nothing is thrown and the caller chooses the status
      // text.
      if (CRC[0] == response[(response.Length) - 2] && CRC[1] == response[(response.Length) - 1])
        return true;
      else 
        return false;
    }

    /// <summary>
    /// check CRC of received data according to Battery_insider communication Protocol v2 
    /// </summary>
    /// <param name="response">message to check</param>
    /// <param name="status">incoming CRC message status as received from device</param>
    private bool CheckResponseExtended11_13(byte[] response, ref string status)
    {
      byte[] CRC = new byte[2];

      GetCRC(response, ref CRC);

      if (CRC[0] == response[(response.Length) - 2] && CRC[1] == response[(response.Length) - 1])
      {
        // The OK check compares against function code 1, not the code that was sent; any other
        // value is read as an error frame whose reason sits in byte 3.
        if (response[1] == 1)
          status = "OK";
        else
        {
          // Reason codes outside 0 to 3 leave status as the caller passed it in.
          switch (response[3])
          {
            case 0: status = "Unknown error";
              break;
            case 1: status = "Bad Address";
              break;
            case 2: status = "Bad Values";
              break;
            case 3: status = "Bad Incoming CRC";
              break;
          }
        }
        // True here means only that the CRC was valid, not that the device accepted the command;
        // callers must read status for that.
        return true;
      }
      else
        return false;
    }

    /// <summary>
    /// check CRC of received data according to Battery_insider communication Protocol v2 
    /// </summary>
    /// <param name="response">message to check</param>
    /// <param name="status">incoming CRC message status as received from device</param>
    private bool CheckResponseExtended9(byte[] response, ref string status)
    {
      byte[] CRC = new byte[2];

      GetCRC(response, ref CRC);

      if (CRC[0] == response[(response.Length) - 2] && CRC[1] == response[(response.Length) - 1])
      {
        // For function 9 a reply carrying code 9 in byte 1 counts as OK; anything else is treated
        // as an error frame.
        if (response[1] == 9)
          status = "OK";
        else
        {
          switch (response[3])
          {
            case 0: status = "Unknown error";
              break;
            case 1: status = "Bad Address";
              break;
            case 2: status = "Bad Values";
              break;
            case 3: status = "Bad Incoming CRC";
              break;
          }
        }
        return true;
      }
      else
        return false;
    }

    /// <summary>
    /// reads data from physical port using the COMInterface object
    /// </summary>
    /// <param name="response">where to put incoming data</param>
    /// <returns>true on success</returns>
    private bool GetResponse(ref byte[] response)
    {

      CommunicationInterface.e_operationStatus dataRead = CommunicationInterface.e_operationStatus.NotSet;

      // The loop tests response.Length again on every pass, so shrinking the array below still
      // stops the read at the new, shorter length.
      for (int i = 0; i < response.Length; i++)
      {
        dataRead = bmsInterface.ReadByte(ref response[i]);

        switch (dataRead)
        {
          case CommunicationInterface.e_operationStatus.IOException:
          case CommunicationInterface.e_operationStatus.PortClosed:
          case CommunicationInterface.e_operationStatus.NoBuffer:
          case CommunicationInterface.e_operationStatus.TimeoutsCountReached:
            {
              return false;
            }
        }

        // A zero in the function byte marks an error frame, so the expected length is cut to 6
        // bytes; without this the read would wait for the full reply and time out.
        if (i == 1 && (response[1] == 0)) // device has NACK or ERROR
        {
          Array.Resize(ref response, 6);
        }
      }

      return (true);
    }

    /// <summary>
    /// send/receive function 16 (0x10) messages (0x06 on the hmi comm interface with Quattro device)
    /// </summary>
    /// <param name="address">dest. address</param>
    /// <param name="start">starting register</param>
    /// <param name="registers">registers to write</param>
    /// <param name="values">values to write in the above registers</param>
    /// <returns>true on success</returns>
    public bool SendFc16(byte address, ushort start, ushort registers, ushort[] values)
    {
      if (bmsInterface.isOpen)
      {
        // Frame size: 7 header bytes, 2 per register, 2 CRC. For 3 registers that is 9 + 6 = 15
        // bytes.
        byte[] message = new byte[9 + (2 * registers)];
        // The fc16 echo is a fixed 8 bytes: address, function, start, count and CRC.
        byte[] response = new byte[8];

        message[6] = (byte)(registers * 2);

        for (int i = 0; i < registers; i++) // fill in values
        {
          // Values are written big-endian before BuildMessage fills the header and CRC, so the CRC
          // covers the payload.
          message[7 + (2 * i)] = (byte)(values[i] >> 8);
          message[8 + (2 * i)] = (byte)values[i];
        }

        this.BuildMessage(address, 16, start, registers, ref message);

        //flush buffers
        if (bmsInterface.DiscardOutBuffer() == CommunicationInterface.e_operationStatus.IOException) return false;
        if (bmsInterface.DiscardInBuffer() == CommunicationInterface.e_operationStatus.IOException) return false;

        try
        {
          if (bmsInterface.SendData(message, message.Length) == CommunicationInterface.e_operationStatus.IOException) return false;

          if (!this.GetResponse(ref response))
          {
            modbusStatus = "No response from BMS";
            return false;
          }
        }
        catch (Exception err)
        {
          modbusStatus = "Error in write event: " + err.Message;
          return false;
        }

        if (CheckResponse(response))
        {
          modbusStatus = "Write successful";
          return true;
        }
        else
        {
          modbusStatus = "CRC error";
          return false;
        }
      }
      else
      {
        modbusStatus = "Serial port not open";
        return false;
      }
    }

    /// <summary>
    /// send/receive function 11 (0x0B) messages (0x04A0 on the hmi comm interface with Quattro device)
    /// address field should be set the same as the BMS address !!
    /// </summary>
    /// <param name="address">dest. address</param>
    /// <param name="Cmd">command code</param>
    /// <param name="registersToSend">registers to write</param>
    /// <param name="values">values to write in the above registers</param>
    /// <param name="writeStatus">incoming CRC check result status string</param>
    /// <returns>true on success</returns>
    public bool SendFc11_13(byte address, byte Cmd, byte registersToSend, ushort[] values, ref string writeStatus)
    {
      if (bmsInterface.isOpen)
      {
        // Header of 3 bytes, 2 per register, 2 CRC. values must hold at least registersToSend
        // entries.
        byte[] message = new byte[5 + (2 * registersToSend)];
        byte[] response = new byte[5];
        byte[] CRC = new byte[2];

        message[0] = address;
        message[1] = Cmd;
        message[2] = (byte)(registersToSend * 2);

        for (int i = 0; i < registersToSend; i++) // fill in values
        {
          // This protocol puts the low byte first in each register value.
          message[3 + (2 * i)] = (byte)values[i];
          message[4 + (2 * i)] = (byte)(values[i] >> 8);
        }

        GetCRC(message, ref CRC);
        message[(message.Length) - 2] = CRC[0];
        message[(message.Length) - 1] = CRC[1];

        //flush buffers
        if (bmsInterface.DiscardOutBuffer() == CommunicationInterface.e_operationStatus.IOException) return false;
        if (bmsInterface.DiscardInBuffer() == CommunicationInterface.e_operationStatus.IOException) return false;

        try
        {
          if (bmsInterface.SendData(message, message.Length) == CommunicationInterface.e_operationStatus.IOException) return false;

          if (!this.GetResponse(ref response))
          {
            modbusStatus = "No response from BMS";
            return false;
          }
        }
        catch (Exception err)
        {
          modbusStatus = "Error in write event: " + err.Message;
          return false;
        }

        if (CheckResponseExtended11_13(response, ref writeStatus))
        {
          // writeStatus is added straight after the text with no separator.
          modbusStatus = "Write successful" + writeStatus;
          return true;
        }
        else
        {
          modbusStatus = "CRC error in received package";
          return false;
        }
      }
      else
      {
        modbusStatus = "Serial port not open";
        return false;
      }
    }

    /// <summary>
    /// send/receive function 7 (0x07) messages (0x02C0 on the hmi comm interface with Quattro device)
    /// supports up to 64 bytes of read data
    /// </summary>
    /// <param name="address">dest. address</param>
    /// <param name="start">starting register</param>
    /// <param name="registersCount">registers to write</param>
    /// <param name="Rvalues">vales to read</param>
    /// <returns>true on success</returns>
    public bool SendFc7(byte address, ushort start, byte registersCount, ref byte[] Rvalues)
    {
      byte command = 7;
     
      // The first reply replaces this 64-byte buffer, so its starting size never limits the total.
      byte[] maxBuffer = new byte[64];
      int bufferSize = 0;
      int receivedSize = 0;
     
      if (bmsInterface.isOpen)
      {
        byte[] message = new byte[7];
        byte[] response = new byte[5 + (2 * registersCount)];
        byte[] CRC = new byte[2];
        
        message[0] = address;
        message[1] = command;
        message[2] = (byte)registersCount;

        // The start register is sent low byte first here, unlike the big-endian BuildMessage
        // layout.
        message[3] = (byte)start;
        message[4] = (byte)(start >> 8);

        GetCRC(message, ref CRC);
        message[(message.Length) - 2] = CRC[0];
        message[(message.Length) - 1] = CRC[1];

        //flush buffers
        if (bmsInterface.DiscardOutBuffer() == CommunicationInterface.e_operationStatus.IOException) return false;
        if (bmsInterface.DiscardInBuffer() == CommunicationInterface.e_operationStatus.IOException) return false;

        byte packetsToGet = 0;

        try
        {
          if (bmsInterface.SendData(message, message.Length) == CommunicationInterface.e_operationStatus.IOException) return false;

          if (!this.GetResponseUnknownLength(ref response, ref packetsToGet))
          {
            modbusStatus = "No response from BMS";
            return false;
          }

          // Payload is the frame minus the 3-byte header and 2-byte CRC; GetResponseUnknownLength
          // has already resized response to the real frame length.
          Array.Resize(ref maxBuffer, response.Length - 5);
          System.Buffer.BlockCopy(response, 3, maxBuffer, 0, response.Length - 5);
          bufferSize = response.Length - 5;

          // The payload is copied before the CRC check, but a bad first CRC still returns false
          // before Rvalues is touched.
          if (!CheckResponse(response)) return false;

          while (packetsToGet != 0)
          {
            // A short pause between follow-up packets gives the device time to send the next part.
            Thread.Sleep(30);

            if (!this.GetResponseUnknownLength(ref response, ref packetsToGet))
            {
              modbusStatus = "No response from BMS";
              return false;
            }

            if (CheckResponse(response))
            {
              receivedSize = response.Length - 5;
              bufferSize += receivedSize;
              Array.Resize(ref maxBuffer, bufferSize);
              // Each packet is added at the old end of the buffer. For example, 64 bytes then 20
              // bytes gives bufferSize 84, with the second copy starting at offset 64.
              System.Buffer.BlockCopy(response, 3, maxBuffer, bufferSize - receivedSize, response.Length - 5);
              modbusStatus = "Read successful";
            }
            else
            {
              // A packet with a bad CRC is dropped, but the loop goes on, so the returned data can
              // be shorter than asked for.
              modbusStatus = "CRC error";
            }
          }

          Array.Resize(ref Rvalues, registersCount * 2);
          // Rvalues is replaced by the gathered buffer, so its length is the number of bytes
          // received, not registersCount * 2.
          Rvalues = maxBuffer;


          return true;
        }
        catch (Exception err)
        {
          modbusStatus = "Error in read event: " + err.Message;
          return false;
        }

      }
      else
      {
        modbusStatus = "Serial port not open";
        return false;
      }
    }

    /// <summary>
    /// send/receive function 3 (0x03) messages (main status registers read)
    /// </summary>
    /// <param name="address">dest. address</param>
    /// <param name="start">starting register</param>
    /// <param name="registers">registers to read</param>
    /// <param name="values">values to read</param>
    /// <returns></returns>
    public bool SendFc3(byte address, ushort start, ushort registers, ref ushort[] values, TextBox tBoxT, TextBox tBoxR)
    {
      if (bmsInterface.isOpen)
      {
        byte[] message = new byte[8];
        byte[] response = new byte[5 + (2 * registers)];

        this.BuildMessage(address, 3, start, registers, ref message);

        //flush buffers
        if (bmsInterface.DiscardOutBuffer() == CommunicationInterface.e_operationStatus.IOException) return false;
        if (bmsInterface.DiscardInBuffer() == CommunicationInterface.e_operationStatus.IOException) return false;

        try
        {
          // The indicator brush changes are queued to the UI thread because this method may run on
          // a worker thread; the 30 ms sleep keeps the flash visible.
          tBoxT.Dispatcher.BeginInvoke(new Action(() =>
          {
            tBoxT.Background = Brushes.LimeGreen;
          }));
          Thread.Sleep(30);
          tBoxT.Dispatcher.BeginInvoke(new Action(() =>
          {
            tBoxT.Background = Brushes.DarkGreen;
          }));

          if (bmsInterface.SendData(message, message.Length) == CommunicationInterface.e_operationStatus.IOException) return false; // send request

          if (!this.GetResponse(ref response))
          {
            modbusStatus = "No response from BMS";
            return false;
          }
        }
        catch (Exception err)
        {
          modbusStatus = "Error in read event: " + err.Message;
          return false;
        }

        if (CheckResponse(response))
        {
          tBoxR.Dispatcher.BeginInvoke(new Action(() =>
          {
            tBoxR.Background = Brushes.LimeGreen;
          }));
          Thread.Sleep(30);
          tBoxR.Dispatcher.BeginInvoke(new Action(() =>
          {
            tBoxR.Background = Brushes.DarkGreen;
          }));

          // The register count comes from the reply length, so values must hold at least registers
          // entries.
          for (int i = 0; i < (response.Length - 5) / 2; i++) // fill in values
          {
            values[i] = response[(2 * i) + 3];
            values[i] <<= 8;
            values[i] += response[(2 * i) + 4];
          }
          modbusStatus = "Read successful";
          return true;
        }
        else
        {
          modbusStatus = "CRC error";
          return false;
        }
      }
      else
      {
        modbusStatus = "Serial port not open";
        return false;
      }
    }

    /// <summary>
    /// send function 255 (0xFF) messages (for reset purposes )
    /// </summary>
    /// <param name="address">dest. address</param>
    /// <param name="start">starting register</param>
    /// <param name="registers">registers to access</param>
    /// <returns>true on success</returns>
    public bool SendFcRestart(byte address, ushort start, ushort registers)
    {
      if (bmsInterface.isOpen)
      {
        byte[] message = new byte[8];
        // The restart command sends without waiting for a reply, so this buffer is never read and
        // success only means the bytes went out.
        byte[] response = new byte[5 + (2 * registers)];

        this.BuildMessage(address, 255, start, registers, ref message);
        //flush buffers
        if (bmsInterface.DiscardOutBuffer() == CommunicationInterface.e_operationStatus.IOException) return false;
        if (bmsInterface.DiscardInBuffer() == CommunicationInterface.e_operationStatus.IOException) return false;

        try
        {
          if (bmsInterface.SendData(message, message.Length) == CommunicationInterface.e_operationStatus.IOException) return false; // send request
        }
        catch (Exception err)
        {
          modbusStatus = "Error in read event: " + err.Message;
          return false;
        }

        return true;
      }
      else
      {
        modbusStatus = "Serial port not open";
        return false;
      }
    }

    /// <summary>
    /// send/receive function 9 (0x09) messages (configuration register write/read)
    /// NOTE: Toggled Address (odd indexes)
    /// </summary>
    /// <param name="address">dest. address</param>
    ///<param name="start">starting register</param>
    ///<param name="registerstoRead">registers to read</param>
    /// <param name="Rvalues">vales to read</param>
    /// <param name="registersToSend">how many registers to write</param>
    ///<param name="Tvalues">values to write to wnated registers</param>
    /// <returns>true on success</returns>
    public bool SendFc9(byte address, ushort start, ushort registerstoRead, ref ushort[] Rvalues, byte registersToSend, ref ushort[] Tvalues, System.Windows.Controls.TextBox tBoxT, System.Windows.Controls.TextBox tBoxR)
    {
      string writeStatus = "";
      if (bmsInterface.isOpen)
      {
        byte[] message = new byte[5 + (2 * registersToSend)];
        // Room is made for two words per requested register, because the reply spreads every value
        // over 4 bytes.
        byte[] response = new byte[5 + (2 * 2 * registerstoRead)];
        byte[] CRC = new byte[2];

        message[0] = address;
        message[1] = 0x09;
        message[2] = (byte)(registersToSend * 2);

        for (int i = 0; i < registersToSend; i++) // fill in values
        {
          message[3 + (2 * i)] = (byte)Tvalues[i];
          message[4 + (2 * i)] = (byte)(Tvalues[i] >> 8);
        }

        GetCRC(message, ref CRC);
        message[(message.Length) - 2] = CRC[0];
        message[(message.Length) - 1] = CRC[1];

        //flush buffers
        if (bmsInterface.DiscardOutBuffer() == CommunicationInterface.e_operationStatus.IOException) return false;
        if (bmsInterface.DiscardInBuffer() == CommunicationInterface.e_operationStatus.IOException) return false;

        try
        {
          if (bmsInterface.SendData(message, message.Length) == CommunicationInterface.e_operationStatus.IOException) return false;

          if (!this.GetResponse(ref response))
          {
            modbusStatus = "No response from BMS";
            return false;
          }
        }
        catch (Exception err)
        {
          modbusStatus = "Error in write event: " + err.Message;
          return false;
        }

        if (CheckResponseExtended9(response, ref writeStatus))
        {
          int j = 0;
          int k = 0;
          // Bytes are kept only where (i / 2) is odd, that is in the second 2-byte pair of each
          // 4-byte group. Of those, every other byte starts a value that is put together low byte
          // first, so one register comes from each group. For example, with i from 0 to 7, k
          // advances only at i = 3.
          for (int i = 0; i < response.Length - 5; i++)
          {
            if (((i / 2) % 2) != 0)
            {
              if (j % 2 == 1)
              {
                Rvalues[k] = response[i + 3];
                Rvalues[k] <<= 8;
                Rvalues[k] += response[i + 2];
                k++;
              }
              j++;
            }
          }
          modbusStatus = "Read successful " + writeStatus;
          return true;
        }
        else
        {
          modbusStatus = "CRC error in received package";
          return false;
        }
      }
      else
      {
        modbusStatus = "Serial port not open";
        return false;
      }
    }


    /// <summary>
    /// allows access to last stored operation message status
    /// </summary>
    /// <returns>current status string</returns>
    public string GetModbusStatus()
    {
      return (this.modbusStatus);
    }


    /// <summary>
    /// GetResponse for unknown length read messages (0x02c0)
    /// </summary>
    /// <param name="response">where to put incoming data</param>
    /// <param name="packetsToGet">packets left to get, 0 means no split, not 0 means more packets left</param>
    /// <returns>true on success</returns>
    private bool GetResponseUnknownLength(ref byte[] response, ref byte packetsToGet)
    {

      CommunicationInterface.e_operationStatus dataRead = CommunicationInterface.e_operationStatus.NotSet;

      // The loop reads as many bytes as the current array length, which is changed once byte 1 or
      // byte 2 arrives.
      for (int i = 0; i < response.Length; i++)
      {
        dataRead = bmsInterface.ReadByte(ref response[i]);
        switch (dataRead)
        {
          case CommunicationInterface.e_operationStatus.IOException:
          case CommunicationInterface.e_operationStatus.PortClosed:
          case CommunicationInterface.e_operationStatus.NoBuffer:
          case CommunicationInterface.e_operationStatus.TimeoutsCountReached:
            {
              return false;
            }
        }

        if (i == 1 && (response[1] == 0)) // device has NACK or ERROR
        {
          Array.Resize(ref response, 6);
        }
        else if (i == 2 && (response[1] != 0))
        {
          int byteCount = 0;
          byteCount = response[2];
          // Bit 7 of the byte-count field marks a split reply: this packet carries a full 64
          // bytes, and the low 6 bits give the packet total, including this one. For example, 0x83
          // means 3 packets, so 2 are still to come.
          if ((byteCount & 128) == 128)
          {
            Array.Resize(ref response, 64 + 5);
            packetsToGet = (byte)(byteCount & 63);
            packetsToGet--;
          }
          else
          {
            // Without the split bit only the low 6 bits count, so a single packet holds at most 63
            // data bytes.
            Array.Resize(ref response, (byteCount & 63) + 5);
            packetsToGet = 0;
          }
        }
      }

      return (true);
    }
  }
}
