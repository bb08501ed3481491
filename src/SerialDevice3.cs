/*
 * Drives a diagnostic unit through a serial adapter that speaks text lines. Connect configures the
 * adapter, reads the identification values once and starts a keep-alive thread and a poll thread,
 * and Disconnect stops both through the shared isClosed flag. Every binary request goes through
 * Exchange, which waits out a minimum gap after the last activity and turns the hex text reply
 * into bytes. ParseResponse then cuts out the value bytes for DecodeValue. Send routes user
 * commands to RunRoutine, WriteMaskedValue or RunCommand, and ReadRecords and ClearFaults handle
 * the stored fault entries. In simulation mode, canned byte arrays are parsed in place of port
 * replies.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

public sealed class SerialDevice3 : SerialDevice4
{
    /// <summary>
    /// KWP requests over the adapter: tester present every 800 ms, at least 70 ms between
    /// requests, and a canned three-fault reply for simulation.
    /// </summary>
    public SerialDevice3(byte address, List<DeviceCommand> infoCommands, List<DeviceCommand> paramCommands)
    {
        keepAliveInterval = 800;
        minCommandGap = 70;
        keepAliveCommand = new byte[] { 0x01, 0x3E };
        simulatedRecordsResponse = new byte[] { 0x05, 0x58, 0x03, 0x07, 0x04, 0x38, 0x15, 0x55, 0x32, 0x02, 0x35, 0x30, 0xA1 };
        readRecordsCommand = new byte[] { 0x04, 0x18, 0x00, 0xFF, 0x00 };
        clearFaultsCommand = new byte[] { 0x03, 0x14, 0xFF, 0x00 };
        this.address = address;
        // The lists cross over: paramCommands become sendQueue, which PollLoop reads repeatedly,
        // and infoCommands become receiveQueue, which is read once during Connect.
        sendQueue = paramCommands;
        receiveQueue = infoCommands;
    }

    #region Methods
    /// <summary>
    /// Opens the adapter link, runs the identification commands in receiveQueue and starts the
    /// worker threads. With probeOnly set it skips the startup wait and the threads, and closes
    /// again through CloseDevice(false) once identification has been read.
    /// </summary>
    public override void Connect(WarningDialog dialog, bool probeOnly)
    {
        try
        {
            if (!probeOnly)
            {
                // Five 100 ms steps give a half-second start-up pause that Escape can cancel
                // between steps.
                for (int i = 0; i < 5; i++)
                {
                    if (dialog != null && dialog.IsEscapePressed())
                    {
                        throw new Exception(ResourceStringTable.LoadString(-800759542));
                    }

                    Thread.Sleep(100);
                }
            }

            if (SessionLog.SimulationMode)
            {
                // Replies are matched to receiveQueue by position, so in simulation it can hold at
                // most eight commands. Each reply is parsed with that command's own Options,
                // SkipBytes, MaxLength and Keys.
                byte[][] simulatedResponses = new byte[][] { new byte[] { 0x07, 0x5A, 0x97, 0xFD, 0x86, 0x15, 0x01, 0x6E }, new byte[] { 0x0D, 0x5A, 0x91, 0x35, 0x35, 0x31, 0x38, 0x38, 0x32, 0x31, 0x34, 0x20, 0x20, 0x20 }, new byte[] { 0x0D, 0x5A, 0x92, 0x30, 0x32, 0x38, 0x31, 0x30, 0x31, 0x31, 0x34, 0x32, 0x31, 0x20 }, new byte[] { 0x03, 0x5A, 0x93, 0x00 }, new byte[] { 0x0D, 0x5A, 0x94, 0x31, 0x30, 0x33, 0x37, 0x33, 0x36, 0x37, 0x37, 0x39, 0x30, 0x20 }, new byte[] { 0x04, 0x5A, 0x95, 0xA0, 0x44 }, new byte[] { 0x06, 0x5A, 0x99, 0x20, 0x03, 0x07, 0x13 }, new byte[] { 0x06, 0x5A, 0x99, 0x20, 0x03, 0x07, 0x13 } };
                Thread.Sleep(2000);
                SessionLog.Log(ResourceStringTable.LoadString(-800759548), 1);
                for (int index = 0; index < receiveQueue.Count; index = index + 1)
                {
                    DeviceCommand command = receiveQueue[index];
                    string result = ParseResponse(simulatedResponses[index], command.Options, command.SkipBytes, command.MaxLength, command.Keys);
                    command.SetResult(result);
                    // A result code of 1770 marks the command whose reply is stored in ecuCode.
                    if (command.ResultCode == 1770)
                    {
                        ecuCode = result;
                    }
                }

                isClosed = false;
                isConnected = true;
                // Only the poll thread starts in simulation, because KeepAliveLoop returns at once
                // when port is null.
                Thread simulatedPollThread = new Thread(new ThreadStart(PollLoop));
                simulatedPollThread.Priority = ThreadPriority.Highest;
                simulatedPollThread.Start();
                OnConnected();
                // The simulated connect ends here as a success, with the poll thread running.
                return;
            }
            else
            {
                if (AppSettings.InterfaceNumber() == 4)
                {
                    Thread.Sleep(1000);
                }

                try
                {
                    port = new System.IO.Ports.SerialPort(AppSettings.DeviceName(), AppSettings.BaudRate(), System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One);
                    port.WriteBufferSize = 2;
                    port.ReceivedBytesThreshold = 1000;
                    port.Handshake = System.IO.Ports.Handshake.None;
                    port.NewLine = ResourceStringTable.LoadString(-800773887);
                    port.Open();
                    SessionLog.Log(ResourceStringTable.LoadString(-800758841), 1);
                    SessionLog.Log(ResourceStringTable.LoadString(-800664047), 1);
                    // The 5 s read timeout covers the setup exchanges and is lowered to 1 s once
                    // setup has succeeded.
                    port.ReadTimeout = 5000;
                    port.WriteLine(ResourceStringTable.LoadString(-800759040));
                    SessionLog.Log(ResourceStringTable.LoadString(-800664013), 1);
                    // ReadUntilPrompt blocks until the prompt text arrives or the read times out.
                    // A banner without the expected text is only logged and does not count as a
                    // failure.
                    string banner = ReadUntilPrompt();
                    if (!banner.Contains(ResourceStringTable.LoadString(-800783244)))
                    {
                        SessionLog.Log(ResourceStringTable.LoadString(-800663969), 1);
                    }

                    SendAtCommand(ResourceStringTable.LoadString(-800758611));
                    SendAtCommand(ResourceStringTable.LoadString(-800758600));
                    SendAtCommand(ResourceStringTable.LoadString(-800777000));
                    SendAtCommand(ResourceStringTable.LoadString(-800777003));
                    SendAtCommand(ResourceStringTable.LoadString(-800758570));
                    // The constructor's unit address is inserted as hex between two fixed strings,
                    // so the adapter is set up for that one address.
                    SendAtCommand(ResourceStringTable.LoadString(-800776991) + EcuHelpers.ToHexString(address) + ResourceStringTable.LoadString(-800758768));
                    Thread.Sleep(100);
                    string reply = SendAtCommand(ResourceStringTable.LoadString(-800776961));
                    // Only this last setup reply is checked. The earlier SendAtCommand calls just
                    // log a missing confirmation and carry on.
                    if (!reply.Contains(ResourceStringTable.LoadString(-800777995)))
                    {
                        throw new Exception(ResourceStringTable.LoadString(-800667234));
                    }

                    // Any exception inside this block, this check's own included, is turned by the
                    // catch below into the fixed port-failure message.
                    port.ReadTimeout = 1000;
                }
                catch (Exception ex)
                {
                    SessionLog.Log(ex.Message, 1);
                    // Keeps the raw error text in failureReason, because the exception thrown next
                    // replaces it with a fixed message.
                    failureReason = ex.Message;
                    throw new Exception(ResourceStringTable.LoadString(-800758671));
                }
                
                SessionLog.Log(ResourceStringTable.LoadString(-800758391), 1);
                // Escape is checked again here because the setup block above cannot be
                // interrupted.
                if (dialog != null && dialog.IsEscapePressed())
                {
                    throw new Exception(ResourceStringTable.LoadString(-800759542));
                }

                if (!probeOnly)
                {
                    Thread keepAliveThread = new Thread(new ThreadStart(KeepAliveLoop));
                    keepAliveThread.Priority = ThreadPriority.Highest;
                    // isClosed is cleared before the threads start, because both loops exit as
                    // soon as it is true.
                    isClosed = false;
                    keepAliveThread.Start();
                    Thread pollThread = new Thread(new ThreadStart(PollLoop));
                    pollThread.Priority = ThreadPriority.Highest;
                    pollThread.Start();
                }
                
                // In a full connect these reads run after both worker threads have started, so
                // they go through Exchange alongside them. Each command's first frame is read
                // through ReadValue with its retries.
                for (int i = 0; i < receiveQueue.Count; i++)
                {
                    DeviceCommand command = receiveQueue[i];
                    string result = ReadValue(command.Frames[0], command.Options, command.SkipBytes, command.MaxLength, command.Keys);
                    command.SetResult(result);
                    if (command.ResultCode == 1770)
                    {
                        ecuCode = result;
                        SessionLog.Log(ResourceStringTable.LoadString(-800758380) + result, 2);
                    }
                }

                // A probe ends here: the port is closed through CloseDevice(false), isConnected
                // stays false and OnConnected is not raised.
                if (probeOnly)
                {
                    CloseDevice(false);
                }
                else
                {
                    isConnected = true;
                    OnConnected();
                }
            }
        }
        catch (Exception ex)
        {
            // On cancel, failureReason is set to a fixed message in place of the error text.
            if (ex.Message == ResourceStringTable.LoadString(-800759542))
            {
                failureReason = ResourceStringTable.LoadString(-800758343);
            }

            // Every failure, a cancel included, is logged and ends in CloseDevice.
            SessionLog.Log(ex.Message, 1);
            SessionLog.Log(ResourceStringTable.LoadString(-800758321), 1);
            // CloseDevice gets false only for the port-failure message, so a port that never opened is not
            // treated as a lost connection.
            CloseDevice(ex.Message != ResourceStringTable.LoadString(-800758671));
        }
    }
    
    /// <summary>
    /// Closes the session once; isClosed doubles as the stop flag for both worker loops, so
    /// setting it ends them.
    /// </summary>
    public override void Disconnect(bool showReason, bool force)
    {

        if (isClosed)
        {
            return;
        }

        // The reason suffix is added to the log line only when showReason is true.
        SessionLog.Log(ResourceStringTable.LoadString(-800758319) + (showReason ? ResourceStringTable.LoadString(-800758300) : string.Empty), 1);
        // In simulation without force this returns before isClosed is set, so the simulated poll
        // thread keeps running and OnDisconnected is not raised.
        if (SessionLog.SimulationMode && !force)
        {
            return;
        }

        isClosed = true;
        isConnected = false;
        // The half-second pause gives the loops time to see isClosed and leave before the port
        // is closed.
        Thread.Sleep(500);
        if (port != null)
        {
            if (port.IsOpen)
            {
                // The closing command waits for an exchange that is still running.
                TakePort();
                try
                {
                    // A failure while sending the closing command or closing the port is only
                    // logged, so OnDisconnected(force) is still reached; the port is closed
                    // either way.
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

        // Reached on every non-simulated or forced disconnect, also when port is null or already
        // closed.
        OnDisconnected(force);
    }
    
    public override List<PageRecord> ReadRecords()
    {
        List<PageRecord> records = new List<PageRecord>();
        byte[] response;
        if (SessionLog.SimulationMode)
        {
            response = simulatedRecordsResponse;
        }
        else
        {
            response = Exchange(readRecordsCommand);
        }

        // A failed Exchange returns an empty array, so it also lands here, and the method returns
        // null rather than an empty list.
        if (response.Length < 3)
        {
            SessionLog.Log(ResourceStringTable.LoadString(-800758411), 1);
            return null;
        }
        
        // Byte 2 holds the entry count, and three-byte entries start at index 3.
        int count = response[2];
        int index = 0; int offset = 3;
        // Both the count and the buffer length bound the loop. With 13 bytes and a count of 3,
        // entries start at 3, 6 and 9, and a fourth at 12 would fail offset < 11 whatever the
        // count says.
        while ((index < count) && (offset < (response.Length - 2)))
        {
            PageRecord record = new PageRecord();
            byte[] codeBytes = new byte[2];
            codeBytes[0] = response[offset];
            codeBytes[1] = response[offset + 1];
            // The label is the two code bytes as hex, with a fixed separator string removed.
            string label = EcuHelpers.ToHexString(codeBytes).Replace(ResourceStringTable.LoadString(-800756651), string.Empty);
            record.Label = label;
            record.Kind = response[offset + 2];
            record.Remark = DescribeStatus(record.Kind);
            record.Code = DescribeFrequency(record.Kind);
            record.Comment = DescribeLamp(record.Kind);
            string prefix = string.Empty;
            // The top two bits of the first code byte pick one of four prefixes. For a first byte
            // of 0x93, 0x93 & 0xC0 = 0x80, which picks the third.
            if ((response[offset] & 0xC0) == 0x00)
            {
                prefix = ResourceStringTable.LoadString(-800758111);
            }
            else if ((response[offset] & 0xC0) == 0x40)
            {
                prefix = ResourceStringTable.LoadString(-800758087);
            }
            else if ((response[offset] & 0xC0) == 0x80)
            {
                prefix = ResourceStringTable.LoadString(-800758095);
            }
            else if ((response[offset] & 0xC0) == 0xC0)
            {
                prefix = ResourceStringTable.LoadString(-800758071);
            }

            byte[] maskedCode = new byte[2];
            // Those two bits are then cleared, so 0x93 appears as 0x13 in Note after the prefix.
            maskedCode[0] = (byte) (response[offset] & 0x3F);
            maskedCode[1] = response[offset + 1];
            record.Note = prefix + EcuHelpers.ToHexString(maskedCode).Replace(ResourceStringTable.LoadString(-800756651), string.Empty);
            // Only the highest set bit among bits 3 to 0 of Kind adds a tag. For Kind 0x0A, the
            // 0x08 test matches first, so the 0x02 branch is never reached.
            if ((record.Kind & 0x08) != 0)
            {
                record.Tag = record.Tag + ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777866)) + ResourceStringTable.LoadString(-800756651);
            }
            else if ((record.Kind & 0x04) != 0)
            {
                record.Tag = record.Tag + ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777599)) + ResourceStringTable.LoadString(-800756651);
            }
            else if ((record.Kind & 0x02) != 0)
            {
                record.Tag = record.Tag + ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777572)) + ResourceStringTable.LoadString(-800756651);
            }
            else if ((record.Kind & 0x01) != 0)
            {
                record.Tag = record.Tag + ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777577)) + ResourceStringTable.LoadString(-800756651);
            }

            // Bits 6 and 5 form a two-bit field, so exactly one of these four branches adds a tag.
            // For Kind 0x4A, 0x4A & 0x60 = 0x40.
            if ((record.Kind & 0x60) == 0x00)
            {
                record.Tag = record.Tag + ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777566)) + ResourceStringTable.LoadString(-800756651);
            }
            else if ((record.Kind & 0x60) == 0x20)
            {
                record.Tag = record.Tag + ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777539)) + ResourceStringTable.LoadString(-800756651);
            }
            else if ((record.Kind & 0x60) == 0x40)
            {
                record.Tag = record.Tag + ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800758079)) + ResourceStringTable.LoadString(-800756651);
            }
            else if ((record.Kind & 0x60) == 0x60)
            {
                record.Tag = record.Tag + ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800758052)) + ResourceStringTable.LoadString(-800756651);
            }

            // Bit 7 always adds one of two tags, so each record ends with two or three tags, each
            // followed by the separator string.
            if ((record.Kind & 0x80) == 0x00)
            {
                record.Tag = record.Tag + ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800758057)) + ResourceStringTable.LoadString(-800756651);
            }
            else
            {
                record.Tag = record.Tag + ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800758046)) + ResourceStringTable.LoadString(-800756651);
            }

            records.Add(record);
            offset = offset + 3;
            index = index + 1;
        }

        return records;
    }
    
    /// <summary>
    /// Uses the same priority order over bits 3 to 0 as the first tag block in ReadRecords, and
    /// returns an empty string when none of them is set.
    /// </summary>
    private string DescribeStatus(byte status)
    {
        string text = string.Empty;
        if ((status & 0x08) != 0)
        {
            text = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777528));
        }
        else if ((status & 0x04) != 0)
        {
            text = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777533));
        }
        else if ((status & 0x02) != 0)
        {
            text = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777506));
        }
        else if ((status & 0x01) != 0)
        {
            text = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777495));
        }

        return text;
    }
    
    /// <summary>
    /// The four cases cover every value of the 0x60 field, so a catalog text is always looked up.
    /// </summary>
    private string DescribeFrequency(byte status)
    {
        string text = string.Empty;
        if ((status & 0x60) == 0x00)
        {
            text = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777500));
        }
        else if ((status & 0x60) == 0x20)
        {
            text = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777473));
        }
        else if ((status & 0x60) == 0x40)
        {
            text = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800758209));
        }
        else if ((status & 0x60) == 0x60)
        {
            text = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777718));
        }

        return text;
    }
    
    /// <summary>
    /// Only bit 7 produces text; otherwise an empty string is returned.
    /// </summary>
    private string DescribeLamp(byte status)
    {
        string text = string.Empty;
        if ((status & 0x80) != 0)
        {
            text = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800758203));
        }

        return text;
    }
    
    public override void ClearFaults()
    {
        if (SessionLog.SimulationMode)
        {
            // The replacement reply has zero at index 2, so later simulated ReadRecords calls
            // return an empty list instead of the earlier entries.
            simulatedRecordsResponse = new byte[] { 0x02, 0x58, 0x00, 0x5A };
        }
        else
        {
            byte[] response = Exchange(clearFaultsCommand);
            // A short or unexpected reply is only logged; no exception reaches the caller and the
            // request is not repeated.
            if ((response.Length < 3) || (response[1] != 0x54))
            {
                SessionLog.Log(ResourceStringTable.LoadString(-800758192), 1);
            }
        }
    }

    protected override void Send(DeviceCommand command)
    {
        if (SessionLog.SimulationMode)
        {
            // Simulation waits 3 s and reports a fixed outcome. The first ReportResult argument is
            // true only for routine-style commands, as RunRoutine passes it on the real path.
            Thread.Sleep(3000);
            if (command.Options.Contains(ResourceStringTable.LoadString(-800757880)))
            {
                ReportResult(true, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757885)), ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757858)) + ResourceStringTable.LoadString(-800757847));
                return;
            }

            ReportResult(false, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757885)), string.Empty);
            return;
        }
        else
        {
            // When these two SessionLog settings differ, the command is refused without touching
            // the port.
            if (SessionLog.LogBufferingEnabled != SessionLog.WriteLogFile)
            {
                ReportResult(false, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757775)), ResourceStringTable.LoadString(-800777206));
                return;
            }
            
            // The option checks run in this order, so a command whose Options contain both strings
            // runs as a routine.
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
            
            RunCommand(command);
            return;
        }
    }
    
    private void RunCommand(DeviceCommand command)
    {
        // The first frame is always sent first. Options then choose the pause before any follow-up
        // frames: 500 ms, 1000 ms or the default 2000 ms.
        byte[] response = Exchange(command.Frames[0]);
        int delay = 2000;
        if (command.Options.Contains(ResourceStringTable.LoadString(-800757835)))
        {
            delay = 500;
        }
        else if (command.Options.Contains(ResourceStringTable.LoadString(-800757822)))
        {
            delay = 1000;
        }
            
        // An empty reply from a failed Exchange or 0x7F at index 1 counts as refused. Byte 3
        // selects a reason text for 0x22 or 0x11, and any other value leaves the reason empty.
        if ((response.Length == 0) || ((response.Length > 1) && (response[1] == 0x7F)))
        {
            string reason = string.Empty;
            if ((response.Length > 3) && (response[3] == 0x22))
            {
                reason = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757781));
            }
            else if ((response.Length > 3) && (response[3] == 0x11))
            {
                reason = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757786));
            }
            
            ReportResult(false, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757775)), reason);
            return;
        }
        
        // Commands with this option skip the follow-up frames below. On success they read
        // Frames[1] once through ReadValue for the message, so they need at least two frames.
        if (command.Options.Contains(ResourceStringTable.LoadString(-800777186)))
        {
            // Waits up to 60 × 500 ms = 30 s for YesPressed; the other branch waits a fixed
            // 10 s and leaves remaining at 60, so it always counts as success.
            int remaining = 60;
            if (command.Options.Contains(ResourceStringTable.LoadString(-800777171)))
            {
                while ((remaining > 0) && !SessionLog.YesPressed)
                {
                    Thread.Sleep(500);
                    remaining = remaining - 1;
                }
            }
            else
            {
                Thread.Sleep(10000);
            }

            string state = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757775));
            string message = string.Empty;
            if (remaining > 0)
            {
                state = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757885));
                // Frames[1] is decoded with a fixed options string rather than command.Options,
                // but with the command's SkipBytes, MaxLength and Keys.
                message = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757858)) + ReadValue(command.Frames[1], ResourceStringTable.LoadString(-800756291), command.SkipBytes, command.MaxLength, command.Keys);
            }

            ReportResult(false, state, message);
            return;
        }
        
        // With three or more frames, each follow-up frame is sent after one delay, and its reply
        // is not checked.
        if (command.Frames.Length > 2)
        {
            for (int i = 1; i < command.Frames.Length; i++)
            {
                Thread.Sleep(delay);
                Exchange(command.Frames[i]);
            }
        }
        else if (command.Frames.Length == 2)
        {
            // With exactly two frames, the default 2000 ms delay is followed by another 3 × 2000
            // ms, so frame 1 goes out at least 8 s after frame 0. Delays of 500 and 1000 ms are
            // not extended.
            for (int frameIndex = 1; frameIndex < command.Frames.Length; frameIndex++)
            {
                Thread.Sleep(delay);
                if (delay > 1000)
                {
                    Thread.Sleep(3 * delay);
                }

                Exchange(command.Frames[frameIndex]);
            }
        }
        else
        {
            // A single frame still waits before reporting: 2000 + 4 × 2000 = 10 s at the default
            // delay, or just 500 or 1000 ms otherwise.
            Thread.Sleep(delay);
            if (delay > 1000)
            {
                Thread.Sleep(4 * delay);
            }
        }

        // Success is reported whatever the follow-up replies contained.
        ReportResult(false, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757885)), string.Empty);
    }
    
    private void RunRoutine(DeviceCommand command)
    {
        // Frames[0] needs at least three bytes, because its byte 2 is copied into the result
        // request. Its own reply is overwritten by the polling below.
        byte[] response = Exchange(command.Frames[0]);
        byte[] resultRequest = new byte[] { 0x02, 0x33, 0x00 };
        resultRequest[2] = command.Frames[0][2];
        // There are up to 1800 polls, each after a 500 ms sleep, so polling gives up after no less
        // than 900 s.
        int remaining = 30 * 60;
        bool pending = true;
        while ((remaining > 0) && pending)
        {
            Thread.Sleep(500);
            SessionLog.Log(ResourceStringTable.LoadString(-800758004), 1);                
            response = Exchange(resultRequest);
            // Polling continues only while the reply holds 0x7F, 0x33, then 0x21 or 0x23 at
            // indices 1 to 3. Any other reply, an empty or short one included, stops it and
            // becomes the final reply.
            if ((response.Length <= 3) || ((response[1] != 0x7F) || ((response[2] != 0x33) || ((response[3] != 0x21) && (response[3] != 0x23)))))
            {
                pending = false;
            }
            remaining = remaining - 1;
        }

        // The default text stays when the final reply has three bytes or fewer, or when its byte 1
        // is not 0x73.
        string message = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757972));
        if (response.Length > 3)
        {
            if (response[1] == 0x73)
            {
                // Each key holds a hex mask and an expected value in its first four characters and
                // the text to show after them. The first key whose masked byte matches wins, and
                // the last key is used when none match. For a key starting F030 and a byte 0x35,
                // 0x35 & 0xF0 = 0x30, which matches.
                if (command.Keys.Length > 0)
                {
                    byte value = response[3];
                    byte mask = 0;
                    byte expected = 0;
                    message = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757858)) + ResourceStringTable.LoadString(-800756651) + EcuHelpers.ToHexString(response[3]);
                    int keyIndex = 0;
                    while (keyIndex < command.Keys.Length)
                    {
                        mask = byte.Parse(command.Keys[keyIndex].Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
                        expected = byte.Parse(command.Keys[keyIndex].Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
                        if (((value & mask) == expected) || (keyIndex == (command.Keys.Length - 1)))
                        {
                            message = command.Keys[keyIndex].Substring(4);
                            break;
                        }

                        keyIndex++;
                    }

                }
                else if (response.Length == 4)
                {
                    message = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757858)) + ResourceStringTable.LoadString(-800756651) + EcuHelpers.ToHexString(response[3]);
                }
                else if (response.Length == 5)
                {
                    message = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757858)) + ResourceStringTable.LoadString(-800756651) + EcuHelpers.ToHexString(response[3]) + ResourceStringTable.LoadString(-800756651) + EcuHelpers.ToHexString(response[4]);
                }
                else if (response.Length > 5)
                {
                    message = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757858)) + ResourceStringTable.LoadString(-800756651) + EcuHelpers.ToHexString(response[3]) + ResourceStringTable.LoadString(-800756651) + EcuHelpers.ToHexString(response[4]) + ResourceStringTable.LoadString(-800756651) + EcuHelpers.ToHexString(response[5]);
                }
            }
        }

        ReportResult(true, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757885)), message);
    }
    
    /// <summary>
    /// Reads the current bytes with the first frame, then merges them into a copy of the second
    /// frame from index 3 on, keeping the bits that the mask in Keys[0] leaves clear. For example,
    /// with mask F0, current 0x5A and new 0x30, the result is 0x0A | 0x30 = 0x3A.
    /// </summary>
    private void WriteMaskedValue(DeviceCommand command)
    {
        byte[] response = Exchange(command.Frames[0]);
        // A reply shorter than four bytes, the empty one from a failed Exchange included, ends the
        // method before the write frame is sent.
        if (response.Length < 4)
        {
            string reason = string.Empty;
            ReportResult(false, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757775)), reason);
            return;
        }
        
        byte[] frame = (byte[]) command.Frames[1].Clone();
        // Bytes 0 to 2 of Frames[1] are kept unchanged. From index 3 on, a position past the end
        // of the reply counts as 0, so only the new bits survive there.
        for (int index = 3; index < command.Frames[1].Length; index = index + 1)
        {
            byte current = 0;
            if (response.Length > index)
            {
                current = response[index];
            }

            byte newValue = command.Frames[1][index];
            // Keys[0] must start with two hex digits, and the same mask applies to every byte from
            // index 3 on.
            byte mask = byte.Parse(command.Keys[0].Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
            mask = (byte) (mask ^ 0xFF);
            current = (byte) (current & mask);
            current = (byte) (current | newValue);
            frame[index] = current;
        }

        // One-second pauses come before the write and again before success is reported.
        Thread.Sleep(1000);
        response = Exchange(frame);
        // Uses the same refusal test and reason texts as RunCommand.
        if ((response.Length == 0) || ((response.Length > 1) && (response[1] == 0x7F)))
        {
            string reason = string.Empty;
            if ((response.Length > 3) && (response[3] == 0x22))
            {
                reason = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757781));
            }
            else if ((response.Length > 3) && (response[3] == 0x11))
            {
                reason = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757786));
            }

            ReportResult(false, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757775)), reason);
            return;
        }
        
        Thread.Sleep(1000);
        ReportResult(false, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757885)), string.Empty);
    }
    
    public override string ReadValue(byte[] request, string options, int skipBytes, int maxLength, string[] keys)
    {
        // Up to three more attempts are made while the reply is 0x7F with 0x21 at index 3, so one
        // request is sent at most four times. The last reply is parsed whatever it holds.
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

        return ParseResponse(response, options, skipBytes, maxLength, keys);
    }
    
    private byte[] Transceive(byte[] request)
    {
        // Stale bytes in the input buffer are discarded so they cannot be read as part of this
        // reply.
        if (port.BytesToRead > 0)
        {
            port.ReadExisting();
        }
        // Byte 0 of a request is never sent: {0x01, 0x3E} goes out as the hex text of the single
        // byte 0x3E. Requests therefore need at least one byte.
        byte[] payload = new byte[request.Length - 1];
        for (int index = 1; index < request.Length; index = index + 1)
        {
            payload[index - 1] = request[index];
        }

        port.WriteLine(EcuHelpers.ToHexString(payload));
        SessionLog.Log(ResourceStringTable.LoadString(-800777992) + EcuHelpers.ToHexString(payload), 0);
        string reply = ReadUntilPrompt();
        string lastLine = string.Empty;
        StringBuilder line = new StringBuilder();
        int position = 0;
        // The reply is split at CR, LF and '>', and the last piece longer than one character is
        // kept, so earlier lines are discarded.
        while (position < reply.Length)
        {
            if (reply[position] == '\r' || reply[position] == '\n' || reply[position] == '>')
            {
                if (line.Length > 1)
                {
                    lastLine = line.ToString();
                }

                line = new StringBuilder();
            }
            else
            {
                line.Append(reply[position]);
            }
            position = position + 1;
        }

        // A fixed string is put in front of the kept line before FromHexString decodes it. When no
        // line qualifies, only that prefix is decoded.
        lastLine = ResourceStringTable.LoadString(-800760158) + lastLine;
        SessionLog.Log(ResourceStringTable.LoadString(-800778061) + lastLine, 0);
        return EcuHelpers.FromHexString(lastLine);
    }
    
    private byte[] Exchange(byte[] request)
    {
        byte[] response = null;
        try
        {
            TakePort();
            // Busy-waits until minCommandGap ms have passed since lastActivityTime. With the last
            // activity at 1000 and a 70 ms gap, the request goes out at elapsed 1070 or later.
            do
            {
            }
            while ((lastActivityTime + minCommandGap) > SessionLog.ElapsedMilliseconds());
            // lastActivityTime is set both before and after the exchange, so the gap and
            // KeepAliveLoop's idle timer both count from the end of the last reply.
            lastActivityTime = SessionLog.ElapsedMilliseconds();
            response = Transceive(request);
            lastActivityTime = SessionLog.ElapsedMilliseconds();
            isBusy = false;
            return response;
        }
        catch (Exception ex)
        {
            // Errors after isClosed has been set are not logged and do not close the link again.
            // Otherwise the link is closed as lost.
            if (!isClosed)
            {
                SessionLog.Log(ex.Message + ResourceStringTable.LoadString(-800778020), 1);
                isBusy = false;
                SessionLog.Log(ResourceStringTable.LoadString(-800778026), 1);
                CloseDevice(true);
            }

            isBusy = false;
            // Callers get an empty array on any failure and check its length instead of catching.
            return new byte[0];
        }
    }
    
    public string ParseResponse(byte[] response, string options, int skipBytes, int maxLength, string[] keys)
    {
        string result = string.Empty;
        // Two bytes are skipped on top of skipBytes. With skipBytes 1, data starts at index 3, so
        // a 5-byte reply gives 2 bytes, cut down to maxLength when that is smaller.
        skipBytes = skipBytes + 2;
        // Replies that are too short, and replies with 0x7F at index 1, both give an empty string
        // without DecodeValue being called.
        if (response.Length <= skipBytes)
        {
            return result;
        }

        if (response[1] == 0x7F)
        {
            return result;
        }
        
        int length = response.Length - skipBytes;
        if (maxLength < length)
        {
            length = maxLength;
        }

        byte[] data = new byte[length];
        int i = 0;
        while (i < data.Length)
        {
            data[i] = response[i + skipBytes];
            i = i + 1;
        }

        result = this.DecodeValue(data, options, keys);
        return result;
    }
    
    private string SendAtCommand(string text)
    {
        port.WriteLine(text);
        SessionLog.Log(ResourceStringTable.LoadString(-800777026) + text, 0);
        string reply = ReadUntilPrompt();
        SessionLog.Log(ResourceStringTable.LoadString(-800778194) + reply, 0);
        // A missing confirmation is only logged; the caller decides whether to check the returned
        // reply.
        if (!reply.Contains(ResourceStringTable.LoadString(-800777995)))
        {
            SessionLog.Log(ResourceStringTable.LoadString(-800778226) + text + ResourceStringTable.LoadString(-800778234), 0);
        }

        // Setup commands count as activity, both for the gap in Exchange and for KeepAliveLoop's
        // idle timer.
        lastActivityTime = SessionLog.ElapsedMilliseconds();
        return reply;
    }
    
    private string ReadUntilPrompt()
    {
        string reply = string.Empty;

        // Reads one byte at a time until the reply ends with the prompt string.
        // SerialPort.ReadByte throws TimeoutException after ReadTimeout, so a silent adapter ends
        // in an exception rather than a partial reply.
        while (!reply.EndsWith(ResourceStringTable.LoadString(-800778218)))
        {
            reply = reply + (char) port.ReadByte();
        }

        SessionLog.Log(ResourceStringTable.LoadString(-800778194) + reply, 0);
        return reply;
    }
    
    /// <summary>
    /// Runs every enabled command in sendQueue once per PollPeriod and records a sample. It stops
    /// when isClosed is set or, on a real link, when the port is closed.
    /// </summary>
    private void PollLoop()
    {
        SessionLog.Log(ResourceStringTable.LoadString(-800778177), 1);
        // Resetting LastPollTime to 0 lets the first round start as soon as elapsed time passes
        // PollPeriod.
        SessionLog.LastPollTime = 0;
        while (!isClosed)
        {
            Thread.Sleep(50);
            // The loop continues without an open port only in simulation, where port stays null.
            if ((port == null) || !port.IsOpen)
            {
                if (!SessionLog.SimulationMode)
                {
                    SessionLog.Log(ResourceStringTable.LoadString(-800778176), 1);
                    return;
                }
            }
            
            // A round does not start while isBusy is set, and the time check spaces rounds at
            // least PollPeriod apart.
            if ((SessionLog.ElapsedMilliseconds() > (SessionLog.LastPollTime + SessionLog.PollPeriod)) && !isBusy)
            {
                SessionLog.LastPollTime = SessionLog.ElapsedMilliseconds();
                // With SendPollCommands off, LastPollTime still moves on but nothing is sent.
                if (!SessionLog.SendPollCommands)
                {
                    Thread.Sleep(100);
                }
                else
                {
                    int index = 0;
                    while (index < sendQueue.Count)
                    {
                        DeviceCommand command = sendQueue[index];
                        if (command.Enabled)
                        {
                            if (SessionLog.SimulationMode)
                            {
                                byte[][] simulatedResponses = new byte[][] { new byte[] { 0x04, 0x61, 0x48, 0x01, 0x0E }, new byte[] { 0x0D, 0x5A, 0x91, 0x35, 0x35, 0x31, 0x38, 0x38, 0x32, 0x31, 0x34, 0x20, 0x20, 0x20 }, new byte[] { 0x0D, 0x5A, 0x92, 0x30, 0x32, 0x38, 0x31, 0x30, 0x31, 0x31, 0x34, 0x32, 0x31, 0x20 }, new byte[] { 0x03, 0x5A, 0x93, 0x00 }, new byte[] { 0x0D, 0x5A, 0x94, 0x31, 0x30, 0x33, 0x37, 0x33, 0x36, 0x37, 0x37, 0x39, 0x30, 0x20 }, new byte[] { 0x04, 0x5A, 0x95, 0xA0, 0x44 }, new byte[] { 0x06, 0x5A, 0x99, 0x20, 0x03, 0x07, 0x13 }, new byte[] { 0x06, 0x5A, 0x05, 0x09, 0x11, 0x1F, 0x25, 0x09, 0x11, 0x1F, 0x21, 0x15 } };
                                // Each enabled command first gets a random value from 0 to 99.
                                // Only commands matching the protocol or option prefixes below are
                                // overwritten with a parsed canned reply.
                                command.SetResult(string.Concat(random.Next(0, 100)));
                                if (command.Protocol == ResourceStringTable.LoadString(-800778156))
                                {
                                    command.SetResult(ParseResponse(simulatedResponses[0], command.Options, command.SkipBytes, command.MaxLength, command.Keys));
                                }
                                else if (command.Options.StartsWith(ResourceStringTable.LoadString(-800756291)))
                                {
                                    command.SetResult(ParseResponse(simulatedResponses[0], command.Options, command.SkipBytes, command.MaxLength, command.Keys));
                                }
                                else if (command.Options.StartsWith(ResourceStringTable.LoadString(-800756280)))
                                {
                                    command.SetResult(ParseResponse(simulatedResponses[7], command.Options, command.SkipBytes, command.MaxLength, command.Keys));
                                }

                                Thread.Sleep(50);
                            }
                            else
                            {
                                command.SetResult(ReadValue(command.Frames[0], command.Options, command.SkipBytes, command.MaxLength, command.Keys));
                                // If isClosed was set during the read, the round is abandoned and
                                // no sample is added.
                                if (isClosed)
                                {
                                    SessionLog.Log(ResourceStringTable.LoadString(-800778122), 1);
                                    return;
                                }
                            }
                        }

                        index = index + 1;
                    }

                    // A sample is added only in adaptive mode and only when a sample set exists.
                    if (SessionLog.AdaptivePolling && (SessionLog.Samples.Count > 0))
                    {
                        SessionLog.CurrentSample().AddSample(SessionLog.ElapsedMilliseconds());
                    }

                    isUpdated = true;
                    // In non-adaptive mode the next steps always leave MaxPollDuration equal to
                    // this round's duration, so PollPeriod follows the last round: a 320 ms round
                    // sets it to 320. In adaptive mode MaxPollDuration only grows and PollPeriod
                    // is left as it is.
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
        }

        SessionLog.Log(ResourceStringTable.LoadString(-800777830), 1);
    }
    
    private void KeepAliveLoop()
    {
        SessionLog.Log(ResourceStringTable.LoadString(-800777813), 1);
        while (!isClosed)
        {
            Thread.Sleep(10);
            // Unlike PollLoop, this loop stops when there is no open port, even in simulation.
            if ((port == null) || !port.IsOpen)
            {
                SessionLog.Log(ResourceStringTable.LoadString(-800777796), 1);
                return;
            }
            
            // Every exchange updates lastActivityTime, so a keep-alive is sent only after
            // keepAliveInterval ms without traffic. With the last activity at 5000 and the 800 ms
            // interval, it goes out at elapsed 5801 or later.
            if ((SessionLog.ElapsedMilliseconds() > (lastActivityTime + keepAliveInterval)) && !isBusy)
            {
                byte[] response = Exchange(keepAliveCommand);
                // A reply counts as good only with 0x7E at index 1, and a good reply resets
                // failureCount.
                if ((response.Length < 2) || (response[1] != 0x7E))
                {
                    SessionLog.Log(ResourceStringTable.LoadString(-800777792), 1);
                    failureCount = failureCount + 1;
                    // The link is closed only when this reply is empty and came right after
                    // another failure. A single empty reply, or repeated non-empty wrong replies,
                    // are only logged.
                    if ((response.Length == 0) && (failureCount > 1))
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
    #endregion
    
    #region Fields
    /// <summary>
    /// Idle time in ms before KeepAliveLoop sends keepAliveCommand.
    /// </summary>
    private int keepAliveInterval;
    
    /// <summary>
    /// Minimum time in ms that Exchange waits after the last activity before sending.
    /// </summary>
    private int minCommandGap;
    
    private byte[] keepAliveCommand;
    
    /// <summary>
    /// Returned by ReadRecords in simulation; ClearFaults swaps it for a reply with no entries.
    /// </summary>
    private byte[] simulatedRecordsResponse;
    
    private byte[] readRecordsCommand;
    
    private byte[] clearFaultsCommand;
    #endregion
}
