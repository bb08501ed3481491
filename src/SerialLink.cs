using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;

public sealed class SerialLink : SerialDevice4
{
    private string headerSuffix;

    private int keepAliveInterval;

    private byte[] keepAliveRequest;

    private byte[] startSessionRequest;

    private byte[] faultCodeResponse;

    private byte[] readFaultCodesRequest;

    private byte[] clearFaultCodesRequest;

    private string normalModeCommand;

    private string flowControlModeCommand;

    /// <summary>
    /// KWP on CAN: the variant completes the adapter's header command, the adapter's mode commands
    /// are those of interface 5 until the connect sets them, and simulation has a canned
    /// three-fault reply.
    /// </summary>
    public SerialLink(byte address, List<DeviceCommand> infoCommands, List<DeviceCommand> paramCommands, string variant)
    {
        headerSuffix = variant;
        keepAliveInterval = 800;
        keepAliveRequest = new byte[] { 0x01, 0x3E };
        startSessionRequest = new byte[] { 0x02, 0x10, 0x81 };
        faultCodeResponse = new byte[] { 0x05, 0x58, 0x03, 0x07, 0x04, 0x38, 0x15, 0x55, 0x32, 0x02, 0x35, 0x30, 0xA1 };
        readFaultCodesRequest = new byte[] { 0x04, 0x18, 0x00, 0xFF, 0x00 };
        clearFaultCodesRequest = new byte[] { 0x03, 0x14, 0xFF, 0x00 };
        normalModeCommand = ResourceStringTable.LoadString(-800663673);
        flowControlModeCommand = ResourceStringTable.LoadString(-800663660);
        this.address = address;
        sendQueue = paramCommands;
        receiveQueue = infoCommands;
    }

    /// <summary>
    /// Opens the adapter and ECU session, or with probeOnly reads it once. The background loops
    /// are started only on a full connect, and a probe finishes through CloseDevice(false). Every failure is funnelled to the outer catch, which also calls
    /// CloseDevice.
    /// </summary>
    public override void Connect(WarningDialog dialog, bool probeOnly)
    {
        try
        {
            if (!probeOnly)
            {
                // On a first connect the user gets about 500 ms, checked every 100 ms, to cancel
                // through the dialog before any port work starts.
                for (int attempt = 0; attempt < 5; attempt++)
                {
                    if (dialog != null && dialog.IsEscapePressed())
                    {
                        throw new Exception(ResourceStringTable.LoadString(-800759542));
                    }
                    Thread.Sleep(100);
                }
            }
            // In simulation, entry i of this table answers receiveQueue item i, so the table order
            // has to match the queue order.
            if (SessionLog.SimulationMode)
            {
                byte[][] array = new byte[8][]
                {
                    new byte[]
                    {
                        7,
                        90,
                        151,
                        253,
                        134,
                        21,
                        1,
                        110
                    },
                    new byte[]
                    {
                        13,
                        90,
                        145,
                        53,
                        53,
                        49,
                        56,
                        56,
                        50,
                        49,
                        52,
                        32,
                        32,
                        32
                    },
                    new byte[]
                    {
                        13,
                        90,
                        146,
                        48,
                        50,
                        56,
                        49,
                        48,
                        49,
                        49,
                        52,
                        50,
                        49,
                        32
                    },
                    new byte[]
                    {
                        3,
                        90,
                        147,
                        0
                    },
                    new byte[]
                    {
                        13,
                        90,
                        148,
                        49,
                        48,
                        51,
                        55,
                        51,
                        54,
                        55,
                        55,
                        57,
                        48,
                        32
                    },
                    new byte[]
                    {
                        4,
                        90,
                        149,
                        160,
                        68
                    },
                    new byte[]
                    {
                        6,
                        90,
                        153,
                        32,
                        3,
                        7,
                        19
                    },
                    new byte[]
                    {
                        6,
                        90,
                        153,
                        32,
                        3,
                        7,
                        19
                    }
                };
                byte[][] array2 = array;
                Thread.Sleep(2000);
                SessionLog.Log(ResourceStringTable.LoadString(-800759548), 1);
                for (int i = 0; i < receiveQueue.Count; i++)
                {
                    DeviceCommand command = receiveQueue[i];
                    string text = DecodePayload(array2[i], command.Options, command.SkipBytes, command.MaxLength, command.Keys);
                    command.SetResult(text);
                    if (command.ResultCode == 1770)
                    {
                        ecuCode = text;
                    }
                }
                isClosed = false;
                isConnected = true;
                Thread thread = new Thread(PollLoop);
                thread.Priority = ThreadPriority.Highest;
                thread.Start();
                OnConnected();
                // The simulated connect ends here as a success, with the poll thread running.
                return;
            }
            try
            {
                port = new SerialPort(AppSettings.DeviceName(), AppSettings.BaudRate(), Parity.None, 8, StopBits.One);
                // ReceivedBytesThreshold is set high, and replies are read by polling ReadByte,
                // not through DataReceived.
                port.WriteBufferSize = 2;
                port.ReceivedBytesThreshold = 1000;
                port.Handshake = Handshake.None;
                port.NewLine = ResourceStringTable.LoadString(-800773887);
                port.Open();
                SessionLog.Log(ResourceStringTable.LoadString(-800758841), 1);
                SessionLog.Log(ResourceStringTable.LoadString(-800664047), 1);
                port.ReadTimeout = 5000;
                WriteLine(ResourceStringTable.LoadString(-800759040));
                SessionLog.Log(ResourceStringTable.LoadString(-800664013), 1);
                string text2 = ReadResponse();
                // The first reply must contain this marker, otherwise the adapter is treated as
                // absent.
                if (!text2.Contains(ResourceStringTable.LoadString(-800783244)))
                {
                    SessionLog.Log(ResourceStringTable.LoadString(-800663969), 1);
                    throw new Exception(ResourceStringTable.LoadString(-800663969));
                }
                // Port setting 4 performs an extra exchange, then switches the line to 250000
                // baud. Each read loop stops at a marker or after 20 characters, so a reply with
                // no marker cannot grow the string without limit.
                if (AppSettings.PortNumber() == 4)
                {
                    port.ReadTimeout = 100;
                    WriteLine(ResourceStringTable.LoadString(-800663937));
                    string text3 = ((char)port.ReadByte()).ToString();
                    while (!text3.Contains(ResourceStringTable.LoadString(-800663667)) && !text3.Contains(ResourceStringTable.LoadString(-800778101)) && text3.Length < 20)
                    {
                        text3 += (char)port.ReadByte();
                    }
                    port.BaudRate = 250000;
                    port.ReadTimeout = 80;
                    text3 = ((char)port.ReadByte()).ToString();
                    while (!text3.Contains(ResourceStringTable.LoadString(-800773887)) && text3.Length < 20)
                    {
                        text3 += (char)port.ReadByte();
                    }
                    SendCommand(string.Empty);
                }
                port.ReadTimeout = 1000;
                SendCommand(ResourceStringTable.LoadString(-800758611));
                SendCommand(ResourceStringTable.LoadString(-800758600));
                SendCommand(ResourceStringTable.LoadString(-800758605));
                SendCommand(ResourceStringTable.LoadString(-800777930));
                SendCommand(ResourceStringTable.LoadString(-800758570));
                SendCommand(ResourceStringTable.LoadString(-800757977));
                SendCommand(ResourceStringTable.LoadString(-800777891));
                // headerSuffix is appended to this setup command, so it has to be set before
                // connecting.
                SendCommand(ResourceStringTable.LoadString(-800777878) + headerSuffix);
                SendCommand(ResourceStringTable.LoadString(-800777881));
                SendCommand(ResourceStringTable.LoadString(-800758743));
                // Port setting 5 replaces both mode commands. Transmit later sends whatever these
                // fields hold, so they have to be assigned before the first exchange.
                if (AppSettings.PortNumber() == 5)
                {
                    normalModeCommand = ResourceStringTable.LoadString(-800663673);
                    flowControlModeCommand = ResourceStringTable.LoadString(-800663660);
                }
                SendCommand(normalModeCommand);
                SendCommand(ResourceStringTable.LoadString(-800773850));
                byte[] array3 = Exchange(startSessionRequest);
                // The session-start reply must be at least 3 bytes long, with byte 1 equal to 80
                // and byte 2 equal to 129. Anything else aborts the setup.
                if (array3.Length < 3 || array3[1] != 80 || array3[2] != 129)
                {
                    throw new Exception(ResourceStringTable.LoadString(-800758692));
                }
            }
            catch (Exception ex)
            {
                SessionLog.Log(ex.Message, 1);
                failureReason = ex.Message;
                throw new Exception(ResourceStringTable.LoadString(-800758671));
            }
            SessionLog.Log(ResourceStringTable.LoadString(-800758391), 1);
            if (dialog != null && dialog.IsEscapePressed())
            {
                throw new Exception(ResourceStringTable.LoadString(-800759542));
            }
            // isClosed false is the run condition both loops check, so it is cleared before
            // they start.
            if (!probeOnly)
            {
                Thread thread2 = new Thread(KeepAliveLoop);
                thread2.Priority = ThreadPriority.Highest;
                isClosed = false;
                thread2.Start();
                Thread thread3 = new Thread(PollLoop);
                thread3.Priority = ThreadPriority.Highest;
                thread3.Start();
            }
            // Replies are cached by the hex of the request. Two requests are fetched up front, and
            // each new first frame is fetched once, so queue items that share a request cost one
            // exchange.
            SortedList<string, byte[]> sortedList = new SortedList<string, byte[]>();
            sortedList.Add(EcuHelpers.ToHexString(new byte[]
            {
                2,
                33,
                162
            }), Exchange(new byte[]
            {
                2,
                33,
                162
            }));
            sortedList.Add(EcuHelpers.ToHexString(new byte[]
            {
                2,
                33,
                35
            }), Exchange(new byte[]
            {
                2,
                33,
                35
            }));
            for (int j = 0; j < receiveQueue.Count; j++)
            {
                DeviceCommand command2 = receiveQueue[j];
                if (sortedList.ContainsKey(EcuHelpers.ToHexString(command2.Frames[0])))
                {
                    byte[] array4 = sortedList[EcuHelpers.ToHexString(command2.Frames[0])];
                    command2.SetResult(DecodePayload(array4, command2.Options, command2.SkipBytes, command2.MaxLength, command2.Keys));
                }
                else
                {
                    byte[] array5 = Exchange(command2.Frames[0]);
                    command2.SetResult(DecodePayload(array5, command2.Options, command2.SkipBytes, command2.MaxLength, command2.Keys));
                    sortedList.Add(EcuHelpers.ToHexString(command2.Frames[0]), array5);
                }
                // An item with result code 1770 supplies ecuCode.
                if (command2.ResultCode == 1770)
                {
                    ecuCode = command2.GetResult();
                    SessionLog.Log(ResourceStringTable.LoadString(-800758380) + command2.GetResult(), 2);
                }
            }
            // On a probe, the current command is sent, and its raw reply is stored in
            // commandResponse.
            if (probeOnly && currentCommand != null)
            {
                byte[] array6 = Exchange(currentCommand.Frames[0]);
                commandResponse = EcuHelpers.ToHexString(array6);
            }
            if (probeOnly)
            {
                CloseDevice(false);
                return;
            }
            isConnected = true;
            OnConnected();
        }
        catch (Exception ex2)
        {
            // On cancel, failureReason gets its own text. The CloseDevice argument is false only
            // for the rewrapped setup failure.
            if (ex2.Message == ResourceStringTable.LoadString(-800759542))
            {
                failureReason = ResourceStringTable.LoadString(-800758343);
            }
            SessionLog.Log(ex2.Message, 2);
            SessionLog.Log(ResourceStringTable.LoadString(-800758321), 1);
            CloseDevice(ex2.Message != ResourceStringTable.LoadString(-800758671));
        }
    }

    /// <summary>
    /// Ends the session. Setting isClosed stops PollLoop and KeepAliveLoop, and the 500 ms pause
    /// gives them time to see the flag before the port closes. Repeat calls return at once. In
    /// simulation, only a forced call proceeds.
    /// </summary>
    public override void Disconnect(bool showReason, bool force)
    {
        if (isClosed)
        {
            return;
        }
        SessionLog.Log(ResourceStringTable.LoadString(-800758319) + (showReason ? ResourceStringTable.LoadString(-800758300) : string.Empty), 1);
        if (SessionLog.SimulationMode && !force)
        {
            return;
        }
        isClosed = true;
        isConnected = false;
        Thread.Sleep(500);
        if (port != null)
        {
            if (port.IsOpen)
            {
                // Errors from the closing command are ignored so that the port is still closed.
                try
                {
                    port.ReadTimeout = 100;
                    if (AppSettings.PortNumber() == 4)
                    {
                        SendCommand(ResourceStringTable.LoadString(-800759040));
                    }
                    else
                    {
                        SendCommand(ResourceStringTable.LoadString(-800758519));
                    }
                }
                catch (Exception)
                {
                }
                try
                {
                    port.Close();
                    SessionLog.Log(ResourceStringTable.LoadString(-800758524), 1);
                }
                catch (Exception ex)
                {
                    SessionLog.Log(ResourceStringTable.LoadString(-800758482) + ex.Message, 1);
                }
                SessionLog.Log(ResourceStringTable.LoadString(-800758439), 1);
                SessionLog.Log(ResourceStringTable.LoadString(-800756651), 1);
            }
        }
        OnDisconnected(force);
    }

    /// <summary>
    /// Reads fault records. Byte 2 is the count, and the records are 3 bytes each from index 3 on.
    /// The loop also stops when fewer than 3 bytes remain, so a count larger than the data is cut
    /// short. A reply under 3 bytes returns null, not an empty list.
    /// </summary>
    public override List<PageRecord> ReadRecords()
    {
        List<PageRecord> list = new List<PageRecord>();
        byte[] array = (!SessionLog.SimulationMode) ? Exchange(readFaultCodesRequest) : faultCodeResponse;
        if (array.Length < 3)
        {
            SessionLog.Log(ResourceStringTable.LoadString(-800758411), 1);
            return null;
        }
        byte b = array[2];
        int i = 0;
        int num = 3;
        while (i < (int)b && num < array.Length - 2)
        {
            PageRecord record = new PageRecord();
            record.Label = EcuHelpers.ToHexString(new byte[]
            {
                array[num],
                array[num + 1]
            }).Replace(ResourceStringTable.LoadString(-800756651), string.Empty);
            record.Kind = array[num + 2];
            record.Remark = GetFaultStateText(record.Kind);
            record.Code = GetFaultTypeText(record.Kind);
            record.Comment = GetWarningLampText(record.Kind);
            string text = string.Empty;
            // The top two bits of the first byte choose the prefix, and the low 6 bits with the
            // second byte form the number. For example, 0x41,0x23 gives the prefix for 64 followed
            // by 0123.
            if ((array[num] & 192) == 0)
            {
                text = ResourceStringTable.LoadString(-800758111);
            }
            else
            {
                if ((array[num] & 192) == 64)
                {
                    text = ResourceStringTable.LoadString(-800758087);
                }
                else
                {
                    if ((array[num] & 192) == 128)
                    {
                        text = ResourceStringTable.LoadString(-800758095);
                    }
                    else
                    {
                        if ((array[num] & 192) == 192)
                        {
                            text = ResourceStringTable.LoadString(-800758071);
                        }
                    }
                }
            }
            record.Note = text + EcuHelpers.ToHexString(new byte[]
            {
                (byte)(array[num] & 63),
                array[num + 1]
            }).Replace(ResourceStringTable.LoadString(-800756651), string.Empty);
            // Status bits are checked in priority order 8, 4, 2, 1, so only the highest set bit
            // adds text. Bits 5 and 6 (mask 96) add one of four texts, and bit 7 adds one of two.
            if ((record.Kind & 8) != 0)
            {
                record.Tag = record.Tag + ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777866)) + ResourceStringTable.LoadString(-800756651);
            }
            else
            {
                if ((record.Kind & 4) != 0)
                {
                    record.Tag = record.Tag + ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777599)) + ResourceStringTable.LoadString(-800756651);
                }
                else
                {
                    if ((record.Kind & 2) != 0)
                    {
                        record.Tag = record.Tag + ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777572)) + ResourceStringTable.LoadString(-800756651);
                    }
                    else
                    {
                        if ((record.Kind & 1) != 0)
                        {
                            record.Tag = record.Tag + ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777577)) + ResourceStringTable.LoadString(-800756651);
                        }
                    }
                }
            }
            if ((record.Kind & 96) == 0)
            {
                record.Tag = record.Tag + ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777566)) + ResourceStringTable.LoadString(-800756651);
            }
            else
            {
                if ((record.Kind & 96) == 32)
                {
                    record.Tag = record.Tag + ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777539)) + ResourceStringTable.LoadString(-800756651);
                }
                else
                {
                    if ((record.Kind & 96) == 64)
                    {
                        record.Tag = record.Tag + ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800758079)) + ResourceStringTable.LoadString(-800756651);
                    }
                    else
                    {
                        if ((record.Kind & 96) == 96)
                        {
                            record.Tag = record.Tag + ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800758052)) + ResourceStringTable.LoadString(-800756651);
                        }
                    }
                }
            }
            if ((record.Kind & 128) == 0)
            {
                record.Tag = record.Tag + ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800758057)) + ResourceStringTable.LoadString(-800756651);
            }
            else
            {
                record.Tag = record.Tag + ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800758046)) + ResourceStringTable.LoadString(-800756651);
            }
            list.Add(record);
            num += 3;
            i++;
        }
        return list;
    }

    /// <summary>
    /// Same priority as the tag: bit 8 wins over 4, 4 over 2, and 2 over 1. With none of these bits
    /// set, the text is empty.
    /// </summary>
    private string GetFaultStateText(byte status)
    {
        string result = string.Empty;
        if ((status & 8) != 0)
        {
            result = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777528));
        }
        else
        {
            if ((status & 4) != 0)
            {
                result = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777533));
            }
            else
            {
                if ((status & 2) != 0)
                {
                    result = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777506));
                }
                else
                {
                    if ((status & 1) != 0)
                    {
                        result = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777495));
                    }
                }
            }
        }
        return result;
    }

    private string GetFaultTypeText(byte status)
    {
        string result = string.Empty;
        if ((status & 96) == 0)
        {
            result = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777500));
        }
        else
        {
            if ((status & 96) == 32)
            {
                result = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777473));
            }
            else
            {
                if ((status & 96) == 64)
                {
                    result = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800758209));
                }
                else
                {
                    if ((status & 96) == 96)
                    {
                        result = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777718));
                    }
                }
            }
        }
        return result;
    }

    private string GetWarningLampText(byte status)
    {
        string result = string.Empty;
        if ((status & 128) != 0)
        {
            result = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800758203));
        }
        return result;
    }

    /// <summary>
    /// Clears fault codes. In simulation it only swaps in a reply with a zero count, so a later
    /// ReadRecords reports no faults.
    /// </summary>
    public override void ClearFaults()
    {
        if (SessionLog.SimulationMode)
        {
            faultCodeResponse = new byte[]
            {
                2,
                88,
                0,
                90
            };
            return;
        }
        byte[] array = Exchange(clearFaultCodesRequest);
        // A reply shorter than 3 bytes, or with byte 1 not equal to 84, is only logged. No error
        // reaches the caller.
        if (array.Length < 3 || array[1] != 84)
        {
            SessionLog.Log(ResourceStringTable.LoadString(-800758192), 1);
        }
    }

    /// <summary>
    /// Dispatches on option markers: routine, masked byte write, masked block write, or otherwise a
    /// plain frame sequence. Order matters when several markers appear in the options.
    /// </summary>
    protected override void Send(DeviceCommand command)
    {
        if (SessionLog.SimulationMode)
        {
            Thread.Sleep(3000);
            if (command.Options.Contains(ResourceStringTable.LoadString(-800757880)))
            {
                this.ReportResult(true, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757885)), ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757858)) + ResourceStringTable.LoadString(-800757847));
            }
            else
            {
                this.ReportResult(false, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757885)), string.Empty);
            }
            return;
        }
        if (command.Options.Contains(ResourceStringTable.LoadString(-800757880)))
        {
            RunRoutine(command);
            return;
        }
        if (command.Options.Contains(ResourceStringTable.LoadString(-800777723)))
        {
            WriteMaskedByte(command);
            return;
        }
        if (command.Options.Contains(ResourceStringTable.LoadString(-800757853)))
        {
            WriteMaskedBlock(command);
            return;
        }
        SendSequence(command);
    }

    /// <summary>
    /// Sends the frames with a gap between them: 2000 ms by default, or 500 or 1000 ms depending on
    /// the options. A reply counts as a success when it is longer than one byte and byte 1 is not
    /// 127.
    /// </summary>
    private void SendSequence(DeviceCommand command)
    {
        byte[] array = Exchange(command.Frames[0]);
        int num = 2000;
        if (command.Options.Contains(ResourceStringTable.LoadString(-800757835)))
        {
            num = 500;
        }
        else
        {
            if (command.Options.Contains(ResourceStringTable.LoadString(-800757822)))
            {
                num = 1000;
            }
        }
        // With this option an empty first reply is accepted. A reply whose byte 1 is 127 always
        // fails, and byte 3 (34 or 17) selects the message.
        bool flag = command.Options.Contains(ResourceStringTable.LoadString(-800757795));
        int num2 = 0;
        if ((!flag && array.Length == 0) || (array.Length > 1 && array[1] == 127))
        {
            string text = string.Empty;
            if (array.Length <= 3 || array[3] != 34)
            {
                if (array.Length > 3 && array[3] == 17)
                {
                    text = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757786));
                }
            }
            else
            {
                text = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757781));
            }
            this.ReportResult(false, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757775)), text);
            return;
        }
        if (command.Frames.Length > 2)
        {
            if (array.Length > 1 && array[1] != 127)
            {
                num2++;
            }
            for (int i = 1; i < command.Frames.Length; i++)
            {
                Thread.Sleep(num);
                array = Exchange(command.Frames[i]);
                if (array.Length > 1 && array[1] != 127)
                {
                    num2++;
                }
            }
        }
        else
        {
            if (command.Frames.Length == 2)
            {
                if (array.Length > 1 && array[1] != 127)
                {
                    num2++;
                }
                for (int j = 1; j < command.Frames.Length; j++)
                {
                    Thread.Sleep(num);
                    // With the 2000 ms gap, a two-frame command waits 2000 + 6000 = 8000 ms before
                    // the second frame.
                    if (num > 1000)
                    {
                        Thread.Sleep(3 * num);
                    }
                    array = Exchange(command.Frames[j]);
                    if (array.Length > 1 && array[1] != 127)
                    {
                        num2++;
                    }
                }
            }
            else
            {
                if (array.Length > 1 && array[1] != 127)
                {
                    num2++;
                }
                Thread.Sleep(num);
                // A single-frame command with the 2000 ms gap waits 2000 + 8000 = 10000 ms after
                // sending.
                if (num > 1000)
                {
                    Thread.Sleep(4 * num);
                }
            }
        }
        if (num2 == 0)
        {
            this.ReportResult(false, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757775)), string.Empty);
            return;
        }
        this.ReportResult(false, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757885)), string.Empty);
    }

    /// <summary>
    /// Starts a routine, then polls its status every 500 ms for at most 1800 tries, which is about
    /// 900 s. Polling continues only while the reply has byte 1 = 127, byte 2 = 51 and byte 3 = 33
    /// or 35.
    /// </summary>
    private void RunRoutine(DeviceCommand command)
    {
        byte[] array = Exchange(command.Frames[0]);
        // The status request reuses byte 2 of the start frame, so Frames[0] needs at least 3
        // bytes.
        byte[] array2 = new byte[]
        {
            2,
            51,
            command.Frames[0][2]
        };
        int num = 1800;
        bool flag = true;
        while (num > 0 && flag)
        {
            Thread.Sleep(500);
            SessionLog.Log(ResourceStringTable.LoadString(-800758004), 1);
            array = Exchange(array2);
            if (array.Length <= 3 || array[1] != 127 || array[2] != 51 || (array[3] != 33 && array[3] != 35))
            {
                flag = false;
            }
            num--;
        }
        string text = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757972));
        if (array.Length > 3)
        {
            if (array[1] == 115)
            {
                if (command.Keys.Length > 0)
                {
                    byte b = array[3];
                    byte b2 = 0;
                    byte b3 = 0;
                    commandResponse = EcuHelpers.ToHexString(array[3]);
                    text = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757858)) + ResourceStringTable.LoadString(-800756651) + EcuHelpers.ToHexString(array[3]);
                    // Each key is a mask in hex, an expected value in hex, then text from
                    // character 4 on. For example, "0F03..." matches result byte 0x13, since 0x13
                    // & 0x0F = 0x03. The last key is used when no earlier key matches.
                    for (int i = 0; i < command.Keys.Length; i++)
                    {
                        b2 = byte.Parse(command.Keys[i].Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
                        b3 = byte.Parse(command.Keys[i].Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
                        if ((b & b2) == b3 || i == command.Keys.Length - 1)
                        {
                            text = command.Keys[i].Substring(4);
                            break;
                        }
                    }
                }
                else
                {
                    // Without keys, up to three result bytes from index 3 are shown, depending on
                    // the reply length.
                    if (array.Length == 4)
                    {
                        text = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757858)) + ResourceStringTable.LoadString(-800756651) + EcuHelpers.ToHexString(array[3]);
                    }
                    else
                    {
                        if (array.Length == 5)
                        {
                            text = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757858)) + ResourceStringTable.LoadString(-800756651) + EcuHelpers.ToHexString(array[3]) + ResourceStringTable.LoadString(-800756651) + EcuHelpers.ToHexString(array[4]);
                        }
                        else
                        {
                            if (array.Length > 5)
                            {
                                text = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757858)) + ResourceStringTable.LoadString(-800756651) + EcuHelpers.ToHexString(array[3]) + ResourceStringTable.LoadString(-800756651) + EcuHelpers.ToHexString(array[4]) + ResourceStringTable.LoadString(-800756651) + EcuHelpers.ToHexString(array[5]);
                            }
                        }
                    }
                }
            }
        }
        this.ReportResult(true, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757885)), text);
    }

    /// <summary>
    /// Read-modify-write of one byte: (read &amp; mask) ^ xor, with both taken from the first key.
    /// For example, read 0xA5, mask 0xF0 and xor 0x01 give 0xA1. The value is stored into
    /// Frames[1][3], so the command's frame is changed in place.
    /// </summary>
    private void WriteMaskedByte(DeviceCommand command)
    {
        byte[] array = Exchange(command.Frames[0]);
        if (array.Length < 4)
        {
            string message = string.Empty;
            this.ReportResult(false, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757775)), message);
            return;
        }
        byte b = array[3];
        byte b2 = byte.Parse(command.Keys[0].Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
        byte b3 = byte.Parse(command.Keys[0].Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
        b = (byte)(b & b2);
        b = (byte)(b ^ b3);
        Thread.Sleep(1000);
        command.Frames[1][3] = b;
        array = Exchange(command.Frames[1]);
        if (array.Length == 0 || (array.Length > 1 && array[1] == 127))
        {
            string text = string.Empty;
            if (array.Length <= 3 || array[3] != 34)
            {
                if (array.Length > 3 && array[3] == 17)
                {
                    text = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757786));
                }
            }
            else
            {
                text = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757781));
            }
            this.ReportResult(false, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757775)), text);
            return;
        }
        Thread.Sleep(1000);
        this.ReportResult(false, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757885)), string.Empty);
    }

    /// <summary>
    /// For each byte from index 3 on: (read &amp; ~mask) | new, using one mask for every byte. For
    /// example, mask 0x0F, read 0xA5 and new 0x03 give 0xA3. Missing read bytes count as 0.
    /// The merge goes into a copy, so Frames[1] keeps the new bits for a repeat run.
    /// </summary>
    private void WriteMaskedBlock(DeviceCommand command)
    {
        byte[] array = Exchange(command.Frames[0]);
        if (array.Length < 4)
        {
            string message = string.Empty;
            this.ReportResult(false, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757775)), message);
            return;
        }
        byte[] frame = (byte[])command.Frames[1].Clone();
        for (int i = 3; i < command.Frames[1].Length; i++)
        {
            byte b = 0;
            if (array.Length > i)
            {
                b = array[i];
            }
            byte b2 = command.Frames[1][i];
            byte b3 = byte.Parse(command.Keys[0].Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
            b3 = (byte)(b3 ^ 255);
            b = (byte)(b & b3);
            b = (byte)(b | b2);
            frame[i] = b;
        }
        Thread.Sleep(1000);
        array = Exchange(frame);
        if (array.Length == 0 || (array.Length > 1 && array[1] == 127))
        {
            string text = string.Empty;
            if (array.Length <= 3 || array[3] != 34)
            {
                if (array.Length > 3 && array[3] == 17)
                {
                    text = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757786));
                }
            }
            else
            {
                text = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757781));
            }
            this.ReportResult(false, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757775)), text);
            return;
        }
        Thread.Sleep(1000);
        this.ReportResult(false, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757885)), string.Empty);
    }

    public override string ReadValue(byte[] request, string format, int skip, int maxLength, string[] keys)
    {
        byte[] array = Exchange(request);
        return DecodePayload(array, format, skip, maxLength, keys);
    }

    /// <summary>
    /// Builds 8-byte frames, each starting with mode. A request shorter than 8 bytes fits one
    /// frame: mode, then up to 7 request bytes, zero-padded. For example {2,33,162} becomes
    /// [mode,2,33,162,0,0,0,0]. Longer requests use a first frame marked 16 that carries 6 bytes,
    /// then continuation frames numbered 32 upward that carry 6 bytes each.
    /// </summary>
    private byte[] Transmit(byte[] request)
    {
        // Stale bytes from an earlier exchange are dropped so the reply read below belongs to this
        // request.
        if (port.BytesToRead > 0)
        {
            port.ReadExisting();
        }
        List<byte[]> list = new List<byte[]>();
        if (request.Length < 8)
        {
            list.Add(new byte[8]);
            list[0][0] = address;
            for (int i = 0; i < list[0].Length - 1; i++)
            {
                if (i < request.Length)
                {
                    list[0][i + 1] = request[i];
                }
                else
                {
                    list[0][i + 1] = 0;
                }
            }
        }
        else
        {
            list.Add(new byte[8]);
            list[0][0] = address;
            list[0][1] = 16;
            int num = 0;
            for (int j = 2; j < list[0].Length; j++)
            {
                if (num < request.Length)
                {
                    list[0][j] = request[num];
                    num++;
                }
                else
                {
                    list[0][j] = 0;
                }
            }
            // The counter stops before 47, which allows at most 15 continuation frames. A request
            // can therefore carry up to 6 + 15*6 = 96 bytes; bytes past that are never sent. For a
            // 10-byte request, frame 32 holds bytes 6..9 plus two zero pads.
            byte b = 32;
            while (num < request.Length && b < 47)
            {
                list.Add(new byte[8]);
                int index = list.Count - 1;
                list[index][0] = address;
                list[index][1] = b;
                b += 1;
                for (int k = 2; k < list[index].Length; k++)
                {
                    if (num < request.Length)
                    {
                        list[index][k] = request[num];
                        num++;
                    }
                    else
                    {
                        list[index][k] = 0;
                    }
                }
            }
        }
        if (list.Count > 1 && this.isReady)
        {
            this.SendCommand(ResourceStringTable.LoadString(-800663647));
        }
        this.WriteLine(EcuHelpers.ToHexString(list[0]));
        this.lastActivityTime = SessionLog.ElapsedMilliseconds();
        if (list.Count > 1)
        {
            SessionLog.Log(ResourceStringTable.LoadString(-800757923), 0);
            string text = this.ReadResponse();
            // Without isReady, the adapter's reply to the first frame decides whether the rest is
            // sent. Any of these markers, or a missing expected marker, ends the exchange with an
            // empty reply.
            if (!this.isReady && (text.Contains(ResourceStringTable.LoadString(-800757919)) || text.Contains(ResourceStringTable.LoadString(-800757889)) || text.Contains(ResourceStringTable.LoadString(-800778101)) || !text.Contains(ResourceStringTable.LoadString(-800777708))))
            {
                return new byte[0];
            }
            if (this.isReady)
            {
                this.SendCommand(ResourceStringTable.LoadString(-800663618));
            }
            else
            {
                if (AppSettings.PortNumber() == 4)
                {
                    this.SendCommand(ResourceStringTable.LoadString(-800773583));
                }
                else
                {
                    this.SendCommand(ResourceStringTable.LoadString(-800777681));
                }
            }
            // Before the last continuation frame an extra adapter command is sent. Only the frames
            // before the last wait for an intermediate reply; the last one's reply is read below
            // as the answer.
            for (int l = 1; l < list.Count; l++)
            {
                if (l == list.Count - 1)
                {
                    this.SendCommand(ResourceStringTable.LoadString(-800758734));
                }
                this.WriteLine(EcuHelpers.ToHexString(list[l]));
                this.lastActivityTime = SessionLog.ElapsedMilliseconds();
                if (l < list.Count - 1)
                {
                    this.ReadResponse();
                }
            }
        }
        string text2 = this.ReadResponse();
        // With isReady, up to two extra mode-prefixed lines are sent when the reply holds this
        // marker, and each new reply replaces the old one.
        if (this.isReady && text2.Contains(ResourceStringTable.LoadString(-800757919)))
        {
            this.WriteLine(EcuHelpers.ToHexString(this.address) + ResourceStringTable.LoadString(-800757847));
            text2 = this.ReadResponse();
            if (this.isReady && text2.Contains(ResourceStringTable.LoadString(-800757919)))
            {
                this.WriteLine(EcuHelpers.ToHexString(this.address) + ResourceStringTable.LoadString(-800757847));
                text2 = this.ReadResponse();
            }
        }
        // Multi-frame sends switched the adapter mode, so it is put back to normalModeCommand
        // before the reply is parsed.
        if (list.Count > 1)
        {
            this.SendCommand(this.normalModeCommand);
        }
        if (text2.Contains(ResourceStringTable.LoadString(-800757919)) || text2.Contains(ResourceStringTable.LoadString(-800757889)) || text2.Contains(ResourceStringTable.LoadString(-800778101)))
        {
            return new byte[0];
        }
        // Only the first line of the reply is decoded, up to CR, LF or '>'. Its first byte must be
        // 241, otherwise the reply counts as empty.
        int num2 = 0;
        while (num2 < text2.Length && text2[num2] != '\r' && text2[num2] != '\n' && text2[num2] != '>')
        {
            num2++;
        }
        string text3 = text2.Substring(0, num2);
        byte[] array = EcuHelpers.FromHexString(text3);
        if (array.Length < 2 || array[0] != 241)
        {
            return new byte[0];
        }
        List<byte> list2 = new List<byte>();
        // A second byte below 16 marks a single-frame reply, and its data starts at index 1. A
        // value from 16 to 31 marks a first frame, whose data starts at index 2 and which needs a
        // flow-control line before the adapter delivers the rest.
        if (array[1] < 16)
        {
            for (int m = 1; m < array.Length; m++)
            {
                list2.Add(array[m]);
            }
        }
        else
        {
            if (array[1] >= 16 && array[1] < 32)
            {
                for (int n = 2; n < array.Length; n++)
                {
                    list2.Add(array[n]);
                }
                if (AppSettings.PortNumber() == 4)
                {
                    this.SendCommand(this.flowControlModeCommand);
                }
                this.WriteLine(EcuHelpers.ToHexString(this.address) + ResourceStringTable.LoadString(-800663605));
                text2 = this.ReadResponse();
                if (AppSettings.PortNumber() == 4)
                {
                    this.SendCommand(this.normalModeCommand);
                }
                // On port 5, this marker in the flow-control reply causes the first frame to be
                // resent after a busy-wait of 180 ms. The data gathered so far is discarded and
                // replaced by the new first frame's data.
                if (AppSettings.PortNumber() == 5)
                {
                    if (text2.Contains(ResourceStringTable.LoadString(-800757919)))
                    {
                        this.WriteLine(EcuHelpers.ToHexString(list[0]));
                        this.lastActivityTime = SessionLog.ElapsedMilliseconds();
                        while (this.lastActivityTime + 180 > SessionLog.ElapsedMilliseconds())
                        {
                        }
                        this.WriteLine(EcuHelpers.ToHexString(this.address) + ResourceStringTable.LoadString(-800663605));
                        text2 = this.ReadResponse();
                        if (text2.Contains(ResourceStringTable.LoadString(-800757919)) || text2.Contains(ResourceStringTable.LoadString(-800757889)) || text2.Contains(ResourceStringTable.LoadString(-800778101)))
                        {
                            return new byte[0];
                        }
                        num2 = 0;
                        while (num2 < text2.Length && text2[num2] != '\r' && text2[num2] != '\n' && text2[num2] != '>')
                        {
                            num2++;
                        }
                        text3 = text2.Substring(0, num2);
                        array = EcuHelpers.FromHexString(text3);
                        if (array.Length < 2 || array[0] != 241)
                        {
                            return new byte[0];
                        }
                        list2.Clear();
                        for (int num3 = 2; num3 < array.Length; num3++)
                        {
                            list2.Add(array[num3]);
                        }
                        text2 = this.ReadResponse();
                    }
                }
                // Each further line that starts with this prefix is one continuation frame. Only
                // lines with leading byte 241 and a second byte of at least 32 add data.
                while (text2.StartsWith(ResourceStringTable.LoadString(-800758768)))
                {
                    num2 = 0;
                    text3 = string.Empty;
                    while (num2 < text2.Length && text2[num2] != '\r' && text2[num2] != '\n' && text2[num2] != '>')
                    {
                        num2++;
                    }
                    text3 = text2.Substring(0, num2);
                    text2 = text2.Substring(num2 + 1);
                    array = EcuHelpers.FromHexString(text3);
                    if (array.Length > 2 && array[0] == 241 && array[1] >= 32)
                    {
                        for (int num4 = 2; num4 < array.Length; num4++)
                        {
                            list2.Add(array[num4]);
                        }
                    }
                }
            }
        }
        SessionLog.Log(ResourceStringTable.LoadString(-800778061) + EcuHelpers.ToHexString(list2.ToArray()), 0);
        byte[] array2 = new byte[0];
        // list2[0] is the length byte. The result keeps it plus that many bytes, and only when
        // enough bytes arrived. For example, {3,97,50,118,0,0} yields {3,97,50,118}. If the length
        // is zero or larger than the data, the result is empty.
        if (list2.Count > 0 && (int)list2[0] > 0 && (int)list2[0] < list2.Count)
        {
            array2 = new byte[(int)list2[0] + 1];
            for (int num5 = 0; num5 <= (int)list2[0]; num5++)
            {
                array2[num5] = list2[num5];
            }
        }
        return array2;
    }

    /// <summary>
    /// Serialises every adapter exchange across the UI, poll and keep-alive threads through isBusy.
    /// An empty reply is retried once after 100 ms. lastActivityTime is stamped on each exchange so
    /// KeepAliveLoop only fires after real idle time.
    /// </summary>
    private byte[] Exchange(byte[] request)
    {
        byte[] array;
        try
        {
            TakePort();
            lastActivityTime = SessionLog.ElapsedMilliseconds();
            array = Transmit(request);
            if (array.Length == 0)
            {
                Thread.Sleep(100);
                array = Transmit(request);
            }
            lastActivityTime = SessionLog.ElapsedMilliseconds();
            isBusy = false;
            return array;
        }
        catch (Exception ex)
        {
            if (!isClosed)
            {
                SessionLog.Log(ex.Message + ResourceStringTable.LoadString(-800778020), 1);
                isBusy = false;
                SessionLog.Log(ResourceStringTable.LoadString(-800778026), 1);
                CloseDevice(true);
            }
            isBusy = false;
        }
        return new byte[0];
    }

    /// <summary>
    /// skip counts bytes after the first two, so the data starts at index skip + 2. For example,
    /// skip 1 with a 6-byte response gives bytes 3..5, capped at maxLength. A reply whose byte 1 is
    /// 127 yields empty text unless the format matches the one exempt string.
    /// </summary>
    public string DecodePayload(byte[] response, string format, int skip, int maxLength, string[] keys)
    {
        string result = string.Empty;
        skip += 2;
        if (response.Length <= skip)
        {
            return result;
        }
        if (response[1] == 127 && format != ResourceStringTable.LoadString(-800756627))
        {
            return result;
        }
        int num = response.Length - skip;
        if (maxLength < num)
        {
            num = maxLength;
        }
        byte[] array = new byte[num];
        for (int i = 0; i < array.Length; i++)
        {
            array[i] = response[i + skip];
        }
        return this.DecodeValue(array, format, keys);
    }

    /// <summary>
    /// On port 5, every occurrence of the separator string is removed before sending. The log shows
    /// the text as it was sent.
    /// </summary>
    private void WriteLine(string line)
    {
        if (AppSettings.PortNumber() == 5)
        {
            SessionLog.Log(ResourceStringTable.LoadString(-800777992) + line.Replace(ResourceStringTable.LoadString(-800756651), string.Empty), 0);
            this.port.WriteLine(line.Replace(ResourceStringTable.LoadString(-800756651), string.Empty));
            return;
        }
        SessionLog.Log(ResourceStringTable.LoadString(-800777992) + line, 0);
        this.port.WriteLine(line);
    }

    /// <summary>
    /// Sends an adapter command and reads its reply. A reply without the expected marker is only
    /// logged. lastActivityTime is stamped so the keep-alive timer restarts.
    /// </summary>
    private void SendCommand(string command)
    {
        WriteLine(command);
        string text = ReadResponse();
        if (!text.Contains(ResourceStringTable.LoadString(-800777995)))
        {
            SessionLog.Log(ResourceStringTable.LoadString(-800778226) + command + ResourceStringTable.LoadString(-800778234), 0);
        }
        lastActivityTime = SessionLog.ElapsedMilliseconds();
    }

    /// <summary>
    /// Blocks until the reply ends with the terminator string. port.ReadByte throws once
    /// ReadTimeout passes, so the timeout set by the caller bounds the wait per byte.
    /// </summary>
    private string ReadResponse()
    {
        string text = string.Empty;
        while (!text.EndsWith(ResourceStringTable.LoadString(-800778218)))
        {
            text += (char)port.ReadByte();
        }
        SessionLog.Log(ResourceStringTable.LoadString(-800778194) + text, 0);
        return text;
    }

    /// <summary>
    /// Runs while isClosed is false. Outside simulation it exits when the port closes. A cycle
    /// starts only after PollPeriod has passed and no exchange is in progress.
    /// </summary>
    private void PollLoop()
    {
        SessionLog.Log(ResourceStringTable.LoadString(-800778177), 1);
        SessionLog.LastPollTime = 0;
        SortedList<string, byte[]> sortedList = new SortedList<string, byte[]>();
        while (!isClosed)
        {
            Thread.Sleep(50);
            if (port == null || !port.IsOpen)
            {
                if (!SessionLog.SimulationMode)
                {
                    SessionLog.Log(ResourceStringTable.LoadString(-800778176), 1);
                    return;
                }
            }
            if (SessionLog.ElapsedMilliseconds() > SessionLog.LastPollTime + SessionLog.PollPeriod && !isBusy)
            {
                SessionLog.LastPollTime = SessionLog.ElapsedMilliseconds();
                if (!SessionLog.SendPollCommands)
                {
                    Thread.Sleep(100);
                }
                else
                {
                    for (int i = 0; i < sendQueue.Count; i++)
                    {
                        DeviceCommand command = sendQueue[i];
                        if (command.Enabled)
                        {
                            if (SessionLog.SimulationMode)
                            {
                                byte[][] array = new byte[][]
                                {
                                    new byte[]
                                    {
                                        4,
                                        97,
                                        72,
                                        1,
                                        14
                                    },
                                    new byte[]
                                    {
                                        13,
                                        90,
                                        145,
                                        53,
                                        53,
                                        49,
                                        56,
                                        56,
                                        50,
                                        49,
                                        52,
                                        32,
                                        32,
                                        32
                                    },
                                    new byte[]
                                    {
                                        13,
                                        90,
                                        146,
                                        48,
                                        50,
                                        56,
                                        49,
                                        48,
                                        49,
                                        49,
                                        52,
                                        50,
                                        49,
                                        32
                                    },
                                    new byte[]
                                    {
                                        3,
                                        90,
                                        147,
                                        0
                                    },
                                    new byte[]
                                    {
                                        13,
                                        90,
                                        148,
                                        49,
                                        48,
                                        51,
                                        55,
                                        51,
                                        54,
                                        55,
                                        55,
                                        57,
                                        48,
                                        32
                                    },
                                    new byte[]
                                    {
                                        4,
                                        90,
                                        149,
                                        160,
                                        68
                                    },
                                    new byte[]
                                    {
                                        6,
                                        90,
                                        153,
                                        32,
                                        3,
                                        7,
                                        19
                                    },
                                    new byte[]
                                    {
                                        3,
                                        97,
                                        50,
                                        118
                                    },
                                    new byte[]
                                    {
                                        6,
                                        90,
                                        5,
                                        9,
                                        17,
                                        31,
                                        37,
                                        9,
                                        17,
                                        31,
                                        33,
                                        21
                                    }
                                };
                                command.SetResult(random.Next(0, 100).ToString());
                                if (command.Protocol == ResourceStringTable.LoadString(-800778156))
                                {
                                    command.SetResult(DecodePayload(array[0], command.Options, command.SkipBytes, command.MaxLength, command.Keys));
                                }
                                else
                                {
                                    if (command.Options.StartsWith(ResourceStringTable.LoadString(-800756291)))
                                    {
                                        command.SetResult(DecodePayload(array[0], command.Options, command.SkipBytes, command.MaxLength, command.Keys));
                                    }
                                    else
                                    {
                                        if (command.Options.StartsWith(ResourceStringTable.LoadString(-800756280)))
                                        {
                                            command.SetResult(DecodePayload(array[6], command.Options, command.SkipBytes, command.MaxLength, command.Keys));
                                        }
                                        else
                                        {
                                            if (command.Title == ResourceStringTable.LoadString(-800778132))
                                            {
                                                command.SetResult(DecodePayload(array[7], command.Options, command.SkipBytes, command.MaxLength, command.Keys));
                                            }
                                        }
                                    }
                                }
                                Thread.Sleep(50);
                            }
                            else
                            {
                                // Within one cycle, commands with the same first frame share one
                                // reply. The cache is cleared at the end of each cycle.
                                if (sortedList.ContainsKey(EcuHelpers.ToHexString(command.Frames[0])))
                                {
                                    byte[] array2 = sortedList[EcuHelpers.ToHexString(command.Frames[0])];
                                    command.SetResult(DecodePayload(array2, command.Options, command.SkipBytes, command.MaxLength, command.Keys));
                                }
                                else
                                {
                                    byte[] array3 = Exchange(command.Frames[0]);
                                    command.SetResult(DecodePayload(array3, command.Options, command.SkipBytes, command.MaxLength, command.Keys));
                                    sortedList.Add(EcuHelpers.ToHexString(command.Frames[0]), array3);
                                }
                                // A session that ended during this exchange stops the loop at
                                // once.
                                if (isClosed)
                                {
                                    SessionLog.Log(ResourceStringTable.LoadString(-800778122), 1);
                                    return;
                                }
                            }
                        }
                    }
                    isUpdated = true;
                    // MaxPollDuration only grows under adaptive polling. Otherwise it ends up
                    // equal to the last cycle's duration, and PollPeriod follows it.
                    int num = SessionLog.ElapsedMilliseconds() - SessionLog.LastPollTime;
                    if (num > SessionLog.MaxPollDuration)
                    {
                        SessionLog.MaxPollDuration = num;
                    }
                    if (!SessionLog.AdaptivePolling)
                    {
                        if (num < SessionLog.MaxPollDuration)
                        {
                            SessionLog.MaxPollDuration = num;
                        }
                        SessionLog.PollPeriod = SessionLog.MaxPollDuration;
                    }
                    sortedList.Clear();
                }
            }
        }
        SessionLog.Log(ResourceStringTable.LoadString(-800777830), 1);
    }

    /// <summary>
    /// Sends keepAliveRequest whenever no exchange has happened for keepAliveInterval ms. A good
    /// reply has byte 1 = 126 and resets the counter.
    /// </summary>
    private void KeepAliveLoop()
    {
        SessionLog.Log(ResourceStringTable.LoadString(-800777813), 1);
        while (!isClosed)
        {
            Thread.Sleep(10);
            if (port == null || !port.IsOpen)
            {
                SessionLog.Log(ResourceStringTable.LoadString(-800777796), 1);
                return;
            }
            if (SessionLog.ElapsedMilliseconds() > lastActivityTime + keepAliveInterval && !isBusy)
            {
                byte[] array = Exchange(keepAliveRequest);
                if (array.Length < 2 || array[1] != 126)
                {
                    SessionLog.Log(ResourceStringTable.LoadString(-800777792), 1);
                    failureCount++;
                    // The session ends only on an empty reply once the failure counter is above
                    // 1, so the first miss is tolerated. A non-empty bad reply only adds to the
                    // counter.
                    if (array.Length == 0 && failureCount > 1)
                    {
                        SessionLog.Log(ResourceStringTable.LoadString(-800777751), 1);
                        CloseDevice(true);
                    }
                }
                else
                {
                    failureCount = 0;
                }
            }
        }
        SessionLog.Log(ResourceStringTable.LoadString(-800777733), 1);
    }
}
