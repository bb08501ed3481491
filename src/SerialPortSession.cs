/*
 * Runs a diagnostic session with a controller through a serial adapter that takes text commands,
 * or replays fixed byte arrays when SessionLog.SimulationMode is set. Connect configures the port
 * and the adapter, reads the identification commands once, and then starts a poll thread and a
 * keep-alive thread. Every request then goes through Exchange, which takes the port and calls
 * Transmit. Transmit sends the request bytes as hex text and parses the last hex line of the
 * reply. The threads share isClosed, isBusy and lastActivityTime: both loops stop once isClosed is
 * set, polling waits while isBusy is set, and keep-alives fire only after a quiet period. Fault
 * reading, fault clearing and the three command kinds handled by Send are all built on Exchange,
 * and an empty reply array is how a failed exchange reaches them.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Threading;

/// <summary>
/// The port, the flags, the timers and the two command lists are declared by the base class, not
/// here. They are written by Connect and Disconnect and read concurrently by PollLoop and
/// KeepAliveLoop.
/// </summary>
public sealed class SerialPortSession : SerialDevice4
{
    /// <summary>
    /// Milliseconds without traffic after lastActivityTime before KeepAliveLoop sends
    /// keepAliveRequest.
    /// </summary>
    private int keepAliveInterval;
    /// <summary>
    /// The leading byte of each request array here equals the number of bytes after it. Transmit
    /// never sends that byte and sends only the rest.
    /// </summary>
    private byte[] keepAliveRequest;
    /// <summary>
    /// Fault reply that ReadRecords parses in simulation in place of a real query. ClearFaults
    /// replaces it with an empty list.
    /// </summary>
    private byte[] simulatedFaults;
    private byte[] readFaultsRequest;
    private byte[] clearFaultsRequest;

    /// <summary>
    /// KWP requests over the adapter, with a canned three-fault reply for simulation.
    /// </summary>
    public SerialPortSession(byte address, List<DeviceCommand> infoCommands, List<DeviceCommand> paramCommands)
    {
        keepAliveInterval = 800;
        keepAliveRequest = new byte[] { 0x01, 0x3E };
        simulatedFaults = new byte[] { 0x05, 0x58, 0x03, 0x07, 0x04, 0x38, 0x15, 0x55, 0x32, 0x02, 0x35, 0x30, 0xA1 };
        readFaultsRequest = new byte[] { 0x04, 0x18, 0x00, 0xFF, 0x00 };
        clearFaultsRequest = new byte[] { 0x03, 0x14, 0xFF, 0x00 };
        // The address is inserted as hex into one of the adapter setup commands in Connect.
        this.address = address;
        // sendQueue is read again on every PollLoop pass, while receiveQueue is read only once
        // during Connect.
        sendQueue = paramCommands;
        receiveQueue = infoCommands;
    }

    /// <summary>
    /// Opens the link and fills in the identification commands. With probeOnly it only reads the
    /// identification values and then reports the state, without starting the keep-alive and poll
    /// threads. All failures end in the outer catch, which reports through CloseDevice.
    /// </summary>
    public override void Connect(WarningDialog dialog, bool probeOnly)
    {
        int i;
        int index;
        DeviceCommand command;
        string text;
        byte[][] simulatedResponses;

        try
        {
            if (!probeOnly)
            {
                // Five 100 ms pauses give half a second in which Escape cancels a full connect.
                // The thrown text is matched by string comparison in the outer catch.
                for (i = 0; i < 5; i++)
                {

                    if (dialog != null && dialog.IsEscapePressed())
                    {
                        throw new Exception(ResourceStringTable.LoadString(-800759542));
                    }
                    Thread.Sleep(100);
                }
            }
            // Simulation opens no port and starts no keep-alive thread. It fills the
            // identification commands from the table below after a fixed 2 s pause.
            if (SessionLog.SimulationMode)
            {
                simulatedResponses = new byte[][]{
                    new byte[] {
                              0x07, 0x5A, 0x97, 0xFD, 0x86, 0x15, 0x01, 0x6E
                          }, new byte[] {
                                            0x0D, 0x5A, 0x91, 0x35, 0x35, 0x31, 0x38, 0x38, 0x32, 0x31, 0x34, 0x20, 0x20, 0x20
                                        },
                    new byte[] {
                                    0x0D, 0x5A, 0x92, 0x30, 0x32, 0x38, 0x31, 0x30, 0x31, 0x31, 0x34, 0x32, 0x31, 0x20
                                },
                    new byte[] {
                                    0x03, 0x5A, 0x93, 0x00
                                }, new byte[] {
                                                  0x0D, 0x5A, 0x94, 0x31, 0x30, 0x33, 0x37, 0x33, 0x36, 0x37, 0x37, 0x39, 0x30, 0x20
                                              },
                    new byte[] {
                                    0x04, 0x5A, 0x95, 0xA0, 0x44
                                }, new byte[] {
                                                  0x06, 0x5A, 0x99, 0x20, 0x03, 0x07, 0x13
                                              },
                    new byte[] {
                                    0x06, 0x5A, 0x99, 0x20, 0x03, 0x07, 0x13
                                }
                };
                Thread.Sleep(2000);
                SessionLog.Log(ResourceStringTable.LoadString(-800759548), 1);
                // Each identification command takes the table entry at its own index, so this
                // indexing holds for at most eight commands, the size of the table.
                for (index = 0; index < receiveQueue.Count; index++)
                {
                    command = receiveQueue[index];
                    text = ExtractPayload(simulatedResponses[index], command.Options, command.SkipBytes, command.MaxLength, command.Keys);
                    command.SetResult(text);
                    // The command with ResultCode 1770 supplies the text kept in ecuCode, both
                    // here and in the real path below.
                    if (command.ResultCode == 1770)
                    {
                        ecuCode = text;
                    }
                }
                // isClosed is cleared before the poll thread starts, or PollLoop would exit on its
                // first check.
                isClosed = false;
                isConnected = true;
                Thread simulationThread = new Thread(PollLoop);
                simulationThread.Priority = ThreadPriority.Highest;
                simulationThread.Start();
                OnConnected();
                // The simulated connect ends here as a success, with the poll thread running.
                return;
            }
            try
            {
                // Port name and baud rate come from AppSettings. The frame is 8 data bits, no
                // parity and one stop bit.
                port = new SerialPort(AppSettings.DeviceName(), AppSettings.BaudRate(), Parity.None, 8, StopBits.One);
                port.WriteBufferSize = 2;
                port.ReceivedBytesThreshold = 1000;
                port.Handshake = Handshake.None;
                // NewLine ends every line: WriteLine uses it, and the character-by-character path
                // in SendText writes it explicitly.
                port.NewLine = ResourceStringTable.LoadString(-800758834);
                port.Open();
                SessionLog.Log(ResourceStringTable.LoadString(-800758841), 1);
                SessionLog.Log(ResourceStringTable.LoadString(-800758815), 1);
                // Interface 3 gets longer timeouts throughout: 5 s for the first reply here, and 2 s
                // rather than 1 s afterwards.
                if (AppSettings.InterfaceNumber() == 3)
                {
                    port.ReadTimeout = 5000;
                }
                else
                {
                    port.ReadTimeout = 3000;
                }
                // The first command must get a reply containing the expected marker within the
                // long first timeout. Otherwise the connect fails through the inner catch.
                SendText(ResourceStringTable.LoadString(-800759040));
                SessionLog.Log(ResourceStringTable.LoadString(-800759014), 1);
                text = ReadResponse();
                if (!text.Contains(ResourceStringTable.LoadString(-800759002)))
                {
                    SessionLog.Log(ResourceStringTable.LoadString(-800758990), 1);
                    throw new Exception(ResourceStringTable.LoadString(-800758990));
                }
                if (AppSettings.InterfaceNumber() == 3)
                {
                    port.ReadTimeout = 2000;
                }
                else
                {
                    port.ReadTimeout = 1000;
                }
                // The adapter setup commands run in this fixed order. SendAtCommand only logs a
                // missing OK marker, so these first six replies are accepted whatever they
                // contain.
                SendAtCommand(ResourceStringTable.LoadString(-800758611));
                SendAtCommand(ResourceStringTable.LoadString(-800758600));
                SendAtCommand(ResourceStringTable.LoadString(-800777000));
                SendAtCommand(ResourceStringTable.LoadString(-800777003));
                SendAtCommand(ResourceStringTable.LoadString(-800758570));
                SendAtCommand(ResourceStringTable.LoadString(-800776991) + EcuHelpers.ToHexString(address) + ResourceStringTable.LoadString(-800758768));
                // Only this last setup reply is checked for the OK marker. Without it the connect
                // fails.
                text = SendAtCommand(ResourceStringTable.LoadString(-800776961));
                if (!text.Contains(ResourceStringTable.LoadString(-800777995)))
                {
                    throw new Exception(ResourceStringTable.LoadString(-800758692));
                }
            }
            catch (Exception ex)
            {
                // Any setup failure keeps its real message in failureReason and is turned into one
                // fixed message. The outer catch recognizes that message and passes false to
                // CloseDevice.
                SessionLog.Log(ex.Message, 1);
                failureReason = ex.Message;
                throw new Exception(ResourceStringTable.LoadString(-800758671));
            }
            SessionLog.Log(ResourceStringTable.LoadString(-800758391), 1);
            // A second Escape check after setup lets a cancel during the adapter exchange stop the
            // connect before threads start.
            if (dialog != null && dialog.IsEscapePressed())
            {
                throw new Exception(ResourceStringTable.LoadString(-800759542));
            }
            // The background threads start only for a full connect. Both exit once isClosed
            // turns true, so it is cleared just before they start.
            if (!probeOnly)
            {
                Thread keepAliveThread = new Thread(KeepAliveLoop);
                keepAliveThread.Priority = ThreadPriority.Highest;
                isClosed = false;
                keepAliveThread.Start();
                Thread pollThread = new Thread(PollLoop);
                pollThread.Priority = ThreadPriority.Highest;
                pollThread.Start();
            }
            // The identification reads run after the threads have started, so they share the port
            // with them through Exchange. Each read uses the command's first frame.
            for (index = 0; index < receiveQueue.Count; index++)
            {
                command = receiveQueue[index];
                text = ReadValue(command.Frames[0], command.Options, command.SkipBytes, command.MaxLength, command.Keys);
                command.SetResult(text);
                if (command.ResultCode == 1770)
                {
                    ecuCode = text;
                    SessionLog.Log(ResourceStringTable.LoadString(-800758380) + text, 2);
                }
            }
            // With probeOnly the session ends here through CloseDevice without setting isConnected,
            // so the state is reported as not connected.
            if (probeOnly)
            {
                CloseDevice(false);
                return;
            }
            // isConnected is set only after every identification value has been read.
            isConnected = true;
            OnConnected();
        }
        catch (Exception ex)
        {
            // A cancel via Escape gets its own failureReason text. Only the port-setup failure message
            // passes false to CloseDevice.
            if (ex.Message == ResourceStringTable.LoadString(-800759542))
            {
                failureReason = ResourceStringTable.LoadString(-800758343);
            }
            SessionLog.Log(ex.Message, 1);
            SessionLog.Log(ResourceStringTable.LoadString(-800758321), 1);
            CloseDevice(!ex.Message.Equals(ResourceStringTable.LoadString(-800758671)));
        }
    }
    /// <summary>
    /// Closes the session. It does nothing when already closed, and in simulation it returns early
    /// unless force is set. Setting isClosed first makes the poll and keep-alive loops exit.
    /// </summary>
    public override void Disconnect(bool showReason, bool force)
    {
        if (isClosed)
        {
            return;
        }
        // showReason only appends a suffix to this log line and changes nothing else.
        SessionLog.Log(ResourceStringTable.LoadString(-800758319) + (showReason ? ResourceStringTable.LoadString(-800758300) : string.Empty), 1);
        if (SessionLog.SimulationMode && !force)
        {
            return;
        }
        isClosed = true;
        isConnected = false;
        // The pause lets the loops see isClosed and finish any exchange in progress before the
        // port closes.
        Thread.Sleep(500);
        // When there is no port, as in a forced simulation disconnect, no closing command is sent,
        // but OnDisconnected still runs.
        if (port != null)
        {
            if (port.IsOpen)
            {
                // The closing command waits for an exchange that is still running.
                TakePort();
                try
                {
                    // The finally closes the port and clears isBusy even when the closing command
                    // throws. The outer catch then only logs the error.
                    try { SendAtCommand(ResourceStringTable.LoadString(-800758519)); } finally { port.Close(); isBusy = false; }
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
    /// Parses the fault-list reply. The third byte is the entry count, and each entry is three
    /// bytes from index 3: two code bytes and one status byte. Returns null when the reply is
    /// shorter than 3 bytes, which includes the empty reply of a failed Exchange, and returns an
    /// empty list when the count is 0.
    /// </summary>
    public override List<PageRecord> ReadRecords()
    {
        List<PageRecord> records = new List<PageRecord>();
        byte[] response;
        if (SessionLog.SimulationMode)
        {
            response = simulatedFaults;
        }
        else
        {
            response = Exchange(readFaultsRequest);
        }
        if (response.Length < 3)
        {
            SessionLog.Log(ResourceStringTable.LoadString(-800758411), 1);
            return null;
        }
        int count = response[2];
        // The loop stops after count entries or when fewer than three bytes remain, and i < Length
        // − 2 keeps response[i + 2] in range. Example: a 10-byte reply claiming count 5 gives
        // entries at 3 and 6 only, since 9 < 8 fails.
        for (int entry = 0, i = 3; entry < count && i < (response.Length - 2); i += 3, entry++)
        {
            PageRecord record = new PageRecord();
            byte[] code = { response[i], response[i + 1] };
            // Label is both raw code bytes in hex, with the separator string removed.
            record.Label = EcuHelpers.ToHexString(code).Replace(ResourceStringTable.LoadString(-800756651), string.Empty);
            record.Kind = response[i + 2];
            record.Remark = DescribeStatusBits(record.Kind);
            record.Code = DescribeStatusType(record.Kind);
            record.Comment = DescribeLampBit(record.Kind);
            string prefix = string.Empty;
            // The top two bits of the first code byte choose one of four prefixes, and Note then
            // shows the code with those bits cleared. Example: bytes 0x47 0x10 give 0x47 & 0xC0 =
            // 0x40, so the second prefix is used with masked bytes 0x07 0x10.
            if ((response[i] & 0xc0) == 0x0)
            {
                prefix = ResourceStringTable.LoadString(-800758111);
            }
            else
            {
                if ((response[i] & 0xc0) == 0x40)
                {
                    prefix = ResourceStringTable.LoadString(-800758087);
                }
                else
                {
                    if ((response[i] & 0xc0) == 0x80)
                    {
                        prefix = ResourceStringTable.LoadString(-800758095);
                    }
                    else
                    {
                        if ((response[i] & 0xc0) == 0xc0)
                        {
                            prefix = ResourceStringTable.LoadString(-800758071);
                        }
                    }
                }
            }
            byte[] maskedCode = { (byte)(response[i] & 0x3f), response[i + 1] };
            record.Note = prefix + EcuHelpers.ToHexString(maskedCode).Replace(ResourceStringTable.LoadString(-800756651), string.Empty);
            // Tag collects up to three texts, each followed by the separator string. The first
            // comes from the lowest four bits, where the highest set bit wins and no text is added
            // when all four are clear. The second comes from bits 5–6 and the third from bit 7.
            // Example: Kind 0x2A takes the 0x8 branch, then the 0x20 branch, then the bit-7-clear
            // branch.
            if ((record.Kind & 0x8) != 0)
            {
                record.Tag += ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777866)) + ResourceStringTable.LoadString(-800756651);
            }
            else
            {
                if ((record.Kind & 0x4) != 0)
                {
                    record.Tag += ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777599)) + ResourceStringTable.LoadString(-800756651);
                }
                else
                {
                    if ((record.Kind & 0x2) != 0)
                    {
                        record.Tag += ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777572)) + ResourceStringTable.LoadString(-800756651);
                    }
                    else
                    {
                        if ((record.Kind & 0x1) != 0)
                        {
                            record.Tag += ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777577)) + ResourceStringTable.LoadString(-800756651);
                        }
                    }
                }
            }
            if ((record.Kind & 0x60) == 0x0)
            {
                record.Tag += ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777566)) + ResourceStringTable.LoadString(-800756651);
            }
            else
            {
                if ((record.Kind & 0x60) == 0x20)
                {
                    record.Tag += ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777539)) + ResourceStringTable.LoadString(-800756651);
                }
                else
                {
                    if ((record.Kind & 0x60) == 0x40)
                    {
                        record.Tag += ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800758079)) + ResourceStringTable.LoadString(-800756651);
                    }
                    else
                    {
                        if ((record.Kind & 0x60) == 0x60)
                        {
                            record.Tag += ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800758052)) + ResourceStringTable.LoadString(-800756651);
                        }
                    }
                }
            }
            if ((record.Kind & 0x80) == 0x0)
            {
                record.Tag += ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800758057)) + ResourceStringTable.LoadString(-800756651);
            }
            else
            {
                record.Tag += ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800758046)) + ResourceStringTable.LoadString(-800756651);
            }
            records.Add(record);
        }
        return records;
    }
    /// <summary>
    /// Uses the same priority as the first Tag group: the highest set bit among 0x8, 0x4, 0x2 and
    /// 0x1 picks the text, and the result is empty when all four are clear.
    /// </summary>
    private string DescribeStatusBits(byte status)
    {
        string text = string.Empty;
        if ((status & 0x8) != 0)
        {
            text = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777528));
        }
        else
        {
            if ((status & 0x4) != 0)
            {
                text = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777533));
            }
            else
            {
                if ((status & 0x2) != 0)
                {
                    text = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777506));
                }
                else
                {
                    if ((status & 0x1) != 0)
                    {
                        text = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777495));
                    }
                }
            }
        }
        return text;
    }
    /// <summary>
    /// Mask 96 is 0x60, so bits 5–6 give four cases and every status selects one of the four texts.
    /// </summary>
    private string DescribeStatusType(byte status)
    {
        string text = string.Empty;
        if ((status & 96) == 0)
        {
            text = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777500));
        }
        else
        {
            if ((status & 96) == 32)
            {
                text = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777473));
            }
            else
            {
                if ((status & 96) == 64)
                {
                    text = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800758209));
                }
                else
                {
                    if ((status & 96) == 96)
                    {
                        text = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777718));
                    }
                }
            }
        }
        return text;

    }
    /// <summary>
    /// Only bit 7 (128) is tested, and an empty string is returned when it is clear.
    /// </summary>
    private string DescribeLampBit(byte status)
    {
        string text = string.Empty;
        if ((status & 128) != 0)
        {
            text = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800758203));
        }
        return text;
    }
    /// <summary>
    /// In simulation the canned reply becomes one whose third byte is 0, so the next ReadRecords
    /// returns an empty list. On the port, a reply shorter than 3 bytes or without second byte 0x54
    /// is only logged, and nothing is returned or thrown.
    /// </summary>
    public override void ClearFaults()
    {
        if (SessionLog.SimulationMode)
        {
            simulatedFaults = new byte[] { 0x02, 0x58, 0x00, 0x5A };
            return;
        }
        byte[] response = Exchange(clearFaultsRequest);
        if (response.Length < 3 || response[1] != 0x54)
        {
            SessionLog.Log(ResourceStringTable.LoadString(-800758192), 1);
        }
    }
    /// <summary>
    /// The option checks run in a fixed order: the routine option is tested before the masked-write
    /// option, so a command carrying both runs as a routine. Anything else runs as a plain action.
    /// In simulation only the routine option changes the reported result, after a 3 s pause.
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
        // When LogBufferingEnabled and WriteLogFile differ, the command is refused with a failure
        // report and nothing is sent.
        if (SessionLog.LogBufferingEnabled != SessionLog.WriteLogFile)
        {
            this.ReportResult(false, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757775)), ResourceStringTable.LoadString(-800777206));
            return;
        }
        if (command.Options.Contains(ResourceStringTable.LoadString(-800757880)))
        {
            RunRoutine(command);
            return;
        }
        if (command.Options.Contains(ResourceStringTable.LoadString(-800757853)))
        {
            WriteMaskedValue(command);
            return;
        }
        RunAction(command);
    }
    /// <summary>
    /// Sends the first frame, checks its reply, and then either waits for the operator or sends the
    /// remaining frames with pauses. The replies to the remaining frames are ignored.
    /// </summary>
    private void RunAction(DeviceCommand command)
    {
        byte[] response = Exchange(command.Frames[0]);
        // The pause is 2000 ms by default, or 500 ms or 1000 ms when the matching option is
        // present; the first matching option wins.
        int delay = 2000;
        if (command.Options.Contains(ResourceStringTable.LoadString(-800757835)))
        {
            delay = 500;
        }
        else
        {
            if (command.Options.Contains(ResourceStringTable.LoadString(-800757822)))
            {
                delay = 1000;
            }
        }
        // An empty reply, as from a failed Exchange, or second byte 0x7F counts as failure. Fourth
        // byte 0x22 or 0x11 picks one of two reason texts; any other value leaves the reason
        // empty.
        if (response.Length == 0 || (response.Length > 1 && response[1] == 0x7F))
        {
            string reason = string.Empty;
            if ((response.Length > 3) && (response[3] == 0x22))
            {
                reason = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757781));
            }
            else
            {
                if ((response.Length > 3) && (response[3] == 0x11))
                {
                    reason = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757786));
                }
            }
            this.ReportResult(false, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757775)), reason);
            return;
        }
        if (command.Options.Contains(ResourceStringTable.LoadString(-800777186)))
        {
            // Waits up to 60 × 500 ms = 30 s for a Y answer, or a fixed 10 s otherwise. In the
            // fixed case count stays 60, so success is always reported.
            int count = 60;
            if (command.Options.Contains(ResourceStringTable.LoadString(-800777171)))
            {
                while (count > 0 && !SessionLog.YesPressed)
                {
                    Thread.Sleep(500);
                    count--;
                }
            }
            else
            {
                Thread.Sleep(10000);
            }
            string title = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757775));
            string detail = string.Empty;
            if (count > 0)
            {
                title = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757885));
                // On success the detail reads the second frame with a fixed option string in place
                // of the command's own options, so Frames must have at least two entries here.
                detail = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757858)) + ReadValue(command.Frames[1], ResourceStringTable.LoadString(-800756291), command.SkipBytes, command.MaxLength, command.Keys);
            }
            this.ReportResult(false, title, detail);
        }
        else
        {
            // Pause examples: with delay 500 and three frames, 500 ms comes before each of frames
            // 1 and 2. With delay 2000 and two frames, 2000 + 6000 = 8 s comes before frame 1.
            // With delay 2000 and one frame, 2000 + 8000 = 10 s passes before success is reported.
            if (command.Frames.Length > 2)
            {
                for (int i = 1; i < command.Frames.Length; i++)
                {
                    Thread.Sleep(delay);
                    Exchange(command.Frames[i]);
                }
            }
            else
            {
                if (command.Frames.Length == 2)
                {
                    for (int i = 1; i < command.Frames.Length; i++)
                    {
                        Thread.Sleep(delay);
                        if (delay > 1000)
                        {
                            Thread.Sleep(3 * delay);
                        }
                        Exchange(command.Frames[i]);
                    }
                }
                else
                {
                    Thread.Sleep(delay);
                    if (delay > 1000)
                    {
                        Thread.Sleep(4 * delay);
                    }
                }
            }
            this.ReportResult(false, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757885)), string.Empty);
        }
    }
    /// <summary>
    /// Sends the start frame and then polls a status request every 500 ms, for at most 1800 polls,
    /// about 15 minutes. Polling continues only while the reply has second byte 0x7F, third byte
    /// 0x33 and fourth byte 0x21 or 0x23. Any other reply, including an empty one, ends the wait at
    /// once.
    /// </summary>
    private void RunRoutine(DeviceCommand command)
    {
        byte[] response = Exchange(command.Frames[0]);
        // The status request reuses the third byte of the start frame, so Frames[0] needs at least
        // three bytes; its leading 0x02 counts the two bytes after it.
        byte[] statusRequest = new byte[] { 0x02, 0x33, command.Frames[0][2] };
        int remaining = 1800;
        bool pending = true;
        while (remaining > 0 && pending)
        {
            Thread.Sleep(500);
            SessionLog.Log(ResourceStringTable.LoadString(-800758004), 1);
            response = Exchange(statusRequest);
            if (response.Length <= 3 || response[1] != 0x7F || response[2] != 0x33 || ((response[3] != 0x21) && (response[3] != 0x23)))
            {
                pending = false;
            }
            remaining--;
        }
        // This default text stays unless the last reply has at least four bytes and second byte
        // 0x73.
        string result = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757972));
        if (response.Length > 3 && response[1] == 0x73)
        {
            if (command.Keys.Length > 0)
            {
                byte value = response[3];
                byte mask, expected;
                string key;
                result = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757858)) + ResourceStringTable.LoadString(-800756651) + EcuHelpers.ToHexString(response[3]);
                // Each key holds a mask in its first two hex characters, an expected value in the
                // next two, and the result text after them. The first key whose masked value
                // matches wins, and the last key is taken even without a match. Example: key
                // "0F03Done" with value 0xA3 gives 0xA3 & 0x0F = 0x03, so the result is "Done".
                for (int keyIndex = 0; keyIndex < command.Keys.Length; keyIndex++)
                {
                    key = command.Keys[keyIndex];
                    mask = byte.Parse(key.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
                    expected = byte.Parse(key.Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
                    if ((value & mask) == expected || keyIndex == command.Keys.Length - 1)
                    {
                        result = key.Substring(4);
                        break;
                    }
                }
            }
            else
            {
                // Without keys, the result lists up to three data bytes from index 3 in hex, each
                // preceded by the separator string.
                if (response.Length == 4)
                {
                    result = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757858)) + ResourceStringTable.LoadString(-800756651) + EcuHelpers.ToHexString(response[3]);
                }
                else
                {
                    if (response.Length == 5)
                    {
                        result = string.Concat(ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757858)), ResourceStringTable.LoadString(-800756651), EcuHelpers.ToHexString(response[3]), ResourceStringTable.LoadString(-800756651), EcuHelpers.ToHexString(response[4]));
                    }
                    else
                    {
                        if (response.Length > 5)
                        {
                            result = string.Concat(new string[] {
                                ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757858)),
                                ResourceStringTable.LoadString(-800756651),
                                EcuHelpers.ToHexString(response[3]),
                                ResourceStringTable.LoadString(-800756651),
                                EcuHelpers.ToHexString(response[4]),
                                ResourceStringTable.LoadString(-800756651),
                                EcuHelpers.ToHexString(response[5])
                            });
                        }
                    }
                }
            }
        }
        this.ReportResult(true, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757885)), result);
    }
    /// <summary>
    /// Reads the current value, then merges it into a copy of the second frame from index 3
    /// onward. Bits set in the key's mask come from the frame; all other bits keep the read value.
    /// Missing read bytes count as 0.
    /// </summary>
    private void WriteMaskedValue(DeviceCommand command)
    {
        // A read reply shorter than 4 bytes is reported as failure, and no write is sent.
        byte[] response = Exchange(command.Frames[0]);
        if (response.Length < 4)
        {
            string reason = string.Empty;
            this.ReportResult(false, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757775)), reason);
            return;
        }
        byte[] frame = (byte[])command.Frames[1].Clone();
        for (int index = 3; index < command.Frames[1].Length; index++)
        {
            byte value = 0;
            if (response.Length > index)
            {
                value = response[index];
            }
            byte newBits = command.Frames[1][index];
            // The mask is parsed from Keys[0] on every pass, so Keys needs at least one entry of
            // two hex characters or more. Example: mask 0x0F inverts to 0xF0. A read of 0xA5
            // becomes 0xA0, and OR with frame byte 0x03 gives 0xA3.
            byte mask = byte.Parse(command.Keys[0].Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
            mask = (byte)(mask ^ 0xff);
            value = (byte)(value & mask);
            value = (byte)(value | newBits);
            // The merge goes into a copy, so the command's own frame keeps the new bits for a
            // repeat run.
            frame[index] = value;
        }
        // The 1 s pauses come before the write and after a successful write, before the result is
        // reported.
        Thread.Sleep(1000);
        response = Exchange(frame);
        if (response.Length == 0 || (response.Length > 1 && response[1] == 0x7F))
        {
            string reason = string.Empty;
            if ((response.Length > 3) && (response[3] == 0x22))
            {
                reason = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757781));
            }
            else
            {
                if ((response.Length > 3) && (response[3] == 0x11))
                {
                    reason = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757786));
                }
            }
            this.ReportResult(false, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757775)), reason);
            return;
        }
        Thread.Sleep(1000);
        this.ReportResult(false, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757885)), string.Empty);
    }
    /// <summary>
    /// A negative reply with fourth byte 0x21 is repeated up to three times, four exchanges in all.
    /// The last reply goes to ExtractPayload even if it is still negative, and ExtractPayload then
    /// returns an empty string.
    /// </summary>
    public override string ReadValue(byte[] request, string options, int skipBytes, int maxLength, string[] keys)
    {
        byte[] response = Exchange(request);
        if (response.Length > 3)
        {
            if ((response[1] == 0x7F) && (response[3] == 0x21))
            {
                response = Exchange(request);
            }
        }
        if ((response.Length > 3) && (response[1] == 0x7F) && (response[3] == 0x21))
        {
            response = Exchange(request);
        }
        if ((response.Length > 3) && (response[1] == 0x7F) && (response[3] == 0x21))
        {
            response = Exchange(request);
        }
        return ExtractPayload(response, options, skipBytes, maxLength, keys);
    }
    private byte[] Transmit(byte[] request)
    {
        // Stale bytes left from earlier traffic are discarded so that ReadResponse sees only this
        // request's reply.
        if (port.BytesToRead > 0)
        {
            port.ReadExisting();
        }
        // request[0] is dropped, so a request needs at least one byte, and a one-byte request
        // sends an empty line.
        byte[] payload = new byte[request.Length - 1];
        int i;
        for (i = 0x1; i < request.Length; i++)
        {
            payload[i - 1] = request[i];
        }
        SendText(EcuHelpers.ToHexString(payload));
        string reply = ReadResponse();
        StringBuilder line = new StringBuilder();
        string lastLine = string.Empty;
        // The reply is split at CR, LF and '>', and only the last piece longer than one character
        // is kept. Echoes, earlier lines and text after the final separator are dropped. Example:
        // "A\rBB\rC\r>" keeps "BB", since "C" has one character.
        for (int k = 0; k < reply.Length; k++)
        {
            if ((reply[k] != '\r') && (reply[k] != '\n') && (reply[k] != '>'))
            {
                line.Append(reply[k]);
            }
            else
            {
                if (line.Length > 1)
                {
                    lastLine = line.ToString();
                }
                line = new StringBuilder();
            }
        }
        // A fixed prefix is added before hex conversion, and the line is logged at level 0 with
        // the traffic.
        lastLine = ResourceStringTable.LoadString(-800760158) + lastLine;
        SessionLog.Log(ResourceStringTable.LoadString(-800778061) + lastLine, 0);
        return EcuHelpers.FromHexString(lastLine);
    }
    /// <summary>
    /// Runs one request under TakePort and always clears isBusy before returning. A failure comes
    /// back as an empty array, and the callers in this class test the reply length to detect it.
    /// </summary>
    private byte[] Exchange(byte[] request)
    {
        byte[] response = new byte[0x0];
        try
        {
            TakePort();
            // lastActivityTime is stamped before and after, so the keep-alive quiet period counts
            // from the end of the exchange, including retries.
            lastActivityTime = SessionLog.ElapsedMilliseconds();
            response = Transmit(request);
            // Interface 3 retries up to two more times on an empty reply.
            if (AppSettings.InterfaceNumber() == 3)
            {
                if (response.Length == 0)
                {
                    response = Transmit(request);
                }
                if (response.Length == 0)
                {
                    response = Transmit(request);
                }
            }
            lastActivityTime = SessionLog.ElapsedMilliseconds();
            isBusy = false;
            return response;
        }
        catch (Exception ex)
        {
            // While the session is open, an error closes the device through CloseDevice(true).
            // Once isClosed is set, as during Disconnect, the error is dropped silently.
            if (!isClosed)
            {
                SessionLog.Log(ex.Message + ResourceStringTable.LoadString(-800778020), 1);
                isBusy = false;
                SessionLog.Log(ResourceStringTable.LoadString(-800778026), 1);
                CloseDevice(true);
            }
            isBusy = false;
            return new byte[] { };
        }
    }
    /// <summary>
    /// skipBytes counts data bytes to skip after the two header bytes, and maxLength caps how many
    /// are taken. Example: skipBytes 1 and maxLength 2 on a 6-byte reply takes bytes 3 and 4.
    /// Replies that are too short or negative give an empty string.
    /// </summary>
    public string ExtractPayload(byte[] data, string options, int skipBytes, int maxLength, string[] keys)
    {
        string result = string.Empty;
        // The two header bytes are always skipped on top of skipBytes.
        skipBytes += 0x2;
        if (data.Length <= skipBytes)
        {
            return result;
        }
        // The length check comes first, so with a non-negative skipBytes data[1] exists before it
        // is read.
        if (data[1] == 0x7F)
        {
            return result;
        }
        int count = data.Length - skipBytes;
        if (maxLength < count)
        {
            count = maxLength;
        }
        byte[] value = new byte[count];
        for (int i = 0; i < value.Length; i++)
        {
            value[i] = data[i + skipBytes];
        }
        // The chosen bytes are turned into text by DecodeValue, using the options and keys.
        result = this.DecodeValue(value, options, keys);
        return result;
    }
    private void SendText(string text)
    {
        // Outgoing text is logged at level 0 before it is written.
        SessionLog.Log(ResourceStringTable.LoadString(-800777992) + text, 0);
        // Interface 3 writes one character at a time and then the line ending.
        if (AppSettings.InterfaceNumber() == 3)
        {
            for (int i = 0; i < text.Length; i++)
            {
                port.Write(text.Substring(i, 0x1));
            }
            port.Write(port.NewLine);
        }
        else
        {
            port.WriteLine(text);
        }
    }
    /// <summary>
    /// When the reply lacks the OK marker, interface 3 reads one extra reply, since the first may be
    /// an echo.
    /// </summary>
    private string SendAtCommand(string command)
    {
        SendText(command);
        string reply = ReadResponse();
        // Each reply is logged, and for interface 3 the extra reply is logged too.
        // lastActivityTime is updated whether or not OK was found.
        SessionLog.Log(ResourceStringTable.LoadString(-800778194) + reply, 0);
        if (!reply.Contains(ResourceStringTable.LoadString(-800777995)))
        {
            SessionLog.Log(ResourceStringTable.LoadString(-800778226) + command + ResourceStringTable.LoadString(-800778234), 0);
            if (AppSettings.InterfaceNumber() == 3)
            {
                reply = ReadResponse();
                SessionLog.Log(ResourceStringTable.LoadString(-800778194) + reply, 0);
            }
        }
        lastActivityTime = SessionLog.ElapsedMilliseconds();
        return reply;
    }
    /// <summary>
    /// Reads one byte at a time, cast to char, until the text ends with the terminator string. Each
    /// wait is bounded by the ReadTimeout set in Connect, and SerialPort.ReadByte throws
    /// TimeoutException when it expires; the callers' catches handle that.
    /// </summary>
    private string ReadResponse()
    {
        string response = string.Empty;
        while (!response.EndsWith(ResourceStringTable.LoadString(-800778218)))
        {
            response += (char)port.ReadByte();
        }
        SessionLog.Log(ResourceStringTable.LoadString(-800778194) + response, 0);
        return response;
    }
    /// <summary>
    /// Every 50 ms, starts a poll pass when PollPeriod has passed since LastPollTime and no
    /// exchange holds isBusy. It runs until isClosed is set or, outside simulation, until the port
    /// is gone or closed.
    /// </summary>
    private void PollLoop()
    {
        SessionLog.Log(ResourceStringTable.LoadString(-800778177), 1);
        SessionLog.LastPollTime = 0;
        while (!isClosed)
        {
            Thread.Sleep(50);
            if ((port == null || !port.IsOpen) && !SessionLog.SimulationMode)
            {
                SessionLog.Log(ResourceStringTable.LoadString(-800778176), 1);
                return;
            }
            if ((SessionLog.ElapsedMilliseconds() > (SessionLog.LastPollTime + SessionLog.PollPeriod)) && !isBusy)
            {
                // LastPollTime is stamped at the start of the pass. The same stamp times the pass
                // below and schedules the next one.
                SessionLog.LastPollTime = SessionLog.ElapsedMilliseconds();
                // With SendPollCommands off, the time is still stamped, so passes are skipped at
                // the normal period rather than on every tick.
                if (!SessionLog.SendPollCommands)
                {
                    Thread.Sleep(100);
                    continue;
                }
                for (int i = 0; i < sendQueue.Count; i++)
                {
                    DeviceCommand command = sendQueue[i];
                    // Disabled commands are skipped. isClosed is checked after each real read so
                    // that a disconnect during a pass ends the thread at once.
                    if (command.Enabled)
                    {
                        if (!SessionLog.SimulationMode)
                        {
                            command.SetResult(ReadValue(command.Frames[0], command.Options, command.SkipBytes, command.MaxLength, command.Keys));
                            if (isClosed)
                            {
                                SessionLog.Log(ResourceStringTable.LoadString(-800778122), 1);
                                return;
                            }
                        }
                        else
                        {
                            byte[][] samples = new byte[][]{
                               new byte[] {
                                                0x04, 0x61, 0x48, 0x01, 0x0E
                                            }, new byte[] {
                                                              0x0D, 0x5A, 0x91, 0x35, 0x35, 0x31, 0x38, 0x38, 0x32, 0x31, 0x34, 0x20, 0x20, 0x20
                                                          },
                            new byte[] {
                                              0x0D, 0x5A, 0x92, 0x30, 0x32, 0x38, 0x31, 0x30, 0x31, 0x31, 0x34, 0x32, 0x31, 0x20
                                          },
                            new byte[] {
                                              0x03, 0x5A, 0x93, 0x00
                                          }, new byte[] {
                                                            0x0D, 0x5A, 0x94, 0x31, 0x30, 0x33, 0x37, 0x33, 0x36, 0x37, 0x37, 0x39, 0x30, 0x20
                                                        },
                            new byte[] {
                                              0x04, 0x5A, 0x95, 0xA0, 0x44
                                          }, new byte[] {
                                                            0x06, 0x5A, 0x99, 0x20, 0x03, 0x07, 0x13
                                                        },
                            new byte[] {
                                              0x06, 0x5A, 0x05, 0x09, 0x11, 0x1F, 0x25, 0x09, 0x11, 0x1F, 0x21, 0x15
                                          }
                        };
                            // Every simulated command first gets a random value from 0 to 99. It
                            // is overwritten only when the protocol matches or the options start
                            // with one of two prefixes, using sample 0 or sample 7. Each command
                            // then takes 50 ms.
                            command.SetResult(string.Concat(random.Next(0, 100)));
                            if (command.Protocol == ResourceStringTable.LoadString(-800778156))
                            {
                                command.SetResult(ExtractPayload(samples[0], command.Options, command.SkipBytes, command.MaxLength, command.Keys));
                            }
                            else
                            {
                                if (command.Options.StartsWith(ResourceStringTable.LoadString(-800756291)))
                                {
                                    command.SetResult(ExtractPayload(samples[0], command.Options, command.SkipBytes, command.MaxLength, command.Keys));
                                }
                                else
                                {
                                    if (command.Options.StartsWith(ResourceStringTable.LoadString(-800756280)))
                                    {
                                        command.SetResult(ExtractPayload(samples[7], command.Options, command.SkipBytes, command.MaxLength, command.Keys));
                                    }
                                }
                            }
                            Thread.Sleep(50);
                        }
                    }
                }
                if (SessionLog.AdaptivePolling && SessionLog.Samples.Count > 0)
                {
                    SessionLog.CurrentSample().AddSample(SessionLog.ElapsedMilliseconds());
                }
                // isUpdated is raised after every completed pass, including simulated ones.
                isUpdated = true;
                // Without adaptive polling, the max is raised and then lowered to this duration,
                // so PollPeriod always equals the latest pass time. Example: a pass of 340 ms sets
                // both to 340. With adaptive polling, MaxPollDuration only grows and PollPeriod is
                // left alone.
                int duration = SessionLog.ElapsedMilliseconds() - SessionLog.LastPollTime;
                if (duration > SessionLog.MaxPollDuration)
                {
                    SessionLog.MaxPollDuration = duration;
                }
                if (!SessionLog.AdaptivePolling)
                {
                    if (duration < SessionLog.MaxPollDuration)
                    {
                        SessionLog.MaxPollDuration = duration;
                    }
                    SessionLog.PollPeriod = SessionLog.MaxPollDuration;
                }
            }
        }
        SessionLog.Log(ResourceStringTable.LoadString(-800777830), 1);
    }
    /// <summary>
    /// Checks every 10 ms and sends keepAliveRequest once the quiet period has passed and no
    /// exchange holds isBusy. It exits when the port is closed or isClosed is set, as Disconnect
    /// does.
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
            // A keep-alive is sent only after keepAliveInterval ms without traffic. Every exchange
            // resets that timer through lastActivityTime.
            if (SessionLog.ElapsedMilliseconds() <= (lastActivityTime + keepAliveInterval) || isBusy)
            {
                continue;
            }
            byte[] response = Exchange(keepAliveRequest);
            // Any reply without second byte 0x7E counts as a failure, but only an empty reply with
            // failureCount above 1 closes the device. Example: a bad non-empty reply and then an
            // empty one give count 2, so CloseDevice(true) runs. One good reply resets the count
            // to 0.
            if (response.Length < 2 || response[1] != 0x7E)
            {
                SessionLog.Log(ResourceStringTable.LoadString(-800777792), 1);
                failureCount++;
                if (response.Length == 0 && failureCount > 1)
                {
                    SessionLog.Log(ResourceStringTable.LoadString(-800777751), 1);
                    CloseDevice(true);
                }
                continue;
            }
            failureCount = 0;
        }
        SessionLog.Log(ResourceStringTable.LoadString(-800777733), 1);
    }
}
