/*
 * Runs a diagnostic session with one device address through a serial adapter that takes text
 * commands and answers with text ending in a prompt. Connect opens and configures the port, starts
 * an extended session, reads each info command once, and then starts a keep-alive thread and a
 * poll thread. Disconnect sets isClosed so both loops end, then closes the port. Each byte request
 * goes through Exchange, which claims the port with TakePort and releases it by clearing isBusy,
 * and then through Transfer, which splits long requests into numbered frames and rebuilds the
 * reply as a length-prefixed byte array. ParseSegment, ReadRecords and the runners reached from
 * Send decode those arrays, and a simulation mode replaces the port with fixed replies.
 */
using System;
using System.Collections.Generic;
using System.Linq;

// Elm 327
public sealed class SerialSession : SerialDevice4
{
    private string adapterName;
    private int idleTimeout; //Timeout for setting bus Idle
    /// <summary>
    /// Each request array starts with a count of the bytes after it, so {0x02, 0x3E, 0x00} has a
    /// count of 2. Transfer drops that byte for a single frame and keeps it after 0x10 for a
    /// multi-frame send. KeepAliveLoop sends this array and expects 126 at index 1 of the reply.
    /// </summary>
    private byte[] keepAliveRequest;
    /// <summary>
    /// Connect sends this once during setup and gives up unless the reply has at least 3 bytes and
    /// holds 80 at index 1.
    /// </summary>
    private byte[] startSessionRequest;
    /// <summary>
    /// ReadRecords reads this in simulation instead of sending readFaultsRequest. ClearFaults swaps
    /// it for a 4-byte reply that yields no records.
    /// </summary>
    private byte[] simulatedFaultResponse;
    private byte[] readFaultsRequest;
    private byte[] clearFaultsRequest;

    /// <summary>
    /// UDS requests: an extended session, tester present after 2 s of silence, and a canned
    /// two-fault reply for simulation.
    /// </summary>
    public SerialSession(byte address, List<DeviceCommand> infoCommands, List<DeviceCommand> paramCommands)
    {
        // KeepAliveLoop sends keepAliveRequest once more than 2000 ms have passed since
        // lastActivityTime.
        idleTimeout = 2000;
        keepAliveRequest = new byte[] { 0x02, 0x3E, 0x00 };
        startSessionRequest = new byte[] { 0x02, 0x10, 0x03 };
        simulatedFaultResponse = new byte[] { 0x0B, 0x59, 0x02, 0xCF, 0x01, 0x23, 0x45, 0x2F, 0x42, 0x10, 0x00, 0x08 };
        readFaultsRequest = new byte[] { 0x03, 0x19, 0x02, 0xFF };
        clearFaultsRequest = new byte[] { 0x04, 0x14, 0xFF, 0xFF, 0xFF };
        // Connect appends the hex form of this address to two adapter commands.
        this.address = address;
        // The two lists have separate roles: PollLoop reads paramCommands (sendQueue) on every
        // cycle, and Connect reads infoCommands (receiveQueue) only once.
        sendQueue = paramCommands;
        receiveQueue = infoCommands;
    }

    /// <summary>
    /// This opens and sets up the adapter and starts the background threads. With probeOnly, the
    /// 0.5 s escape wait and starting the threads are skipped, and the current command is sent
    /// twice.
    /// </summary>
    public override void Connect(WarningDialog dialog, bool probeOnly)
    {
        // No exception from the steps below leaves Connect. The final catch logs it and closes the
        // device through CloseDevice.
        try
        {
            byte attempt;
            if (!probeOnly)
            {
                // Five 100 ms sleeps give a 0.5 s window, and the escape key is checked before
                // each sleep.
                for (attempt = 0; attempt < 5; attempt++)
                {
                    if (dialog != null && dialog.IsEscapePressed())
                        throw new Exception(ResourceStringTable.LoadString(-800759542));
                    System.Threading.Thread.Sleep(100);
                }
            }
            // The simulated path ignores probeOnly, so a probe in simulation still starts the poll
            // thread and calls OnConnected.
            if (SessionLog.SimulationMode)
            {
                byte[][] simulatedResponses = new[] {
                        new byte[] { 0x08,0x62, 241, 165, 124, 134, 79, 255, 255}, 
                        new byte[] { 0x0D,0x5A, 145, 53, 53, 49, 56, 56, 50, 49, 52, 32, 32, 32 }, 
                        new byte[] { 0x0D, 0x5A,146, 48, 50, 56 ,49, 48, 49, 49, 52, 50 ,49, 32 }, 
                        new byte[] { 0x03,0x5A, 147, 0 }, 
                        new byte[] { 0x0D, 0x5A,148, 49, 48, 51, 55, 51, 54, 55, 55 ,57 ,48, 32 }, 
                        new byte[] { 0x04,0x5A, 149, 160, 68 }, 
                        new byte[] { 0x06,0x5A, 153, 32, 3, 7,19}, 
                        new byte[] { 0x06,0x5A, 153, 32, 3, 7,19}, 
                    };
                System.Threading.Thread.Sleep(2000);
                SessionLog.Log(ResourceStringTable.LoadString(-800759548), 1);
                int simIndex;
                // Three request frames are matched against fixed hex strings and get fixed
                // replies. Every other command takes the canned reply at its own list position, or
                // the first canned reply once the position passes the end of the list. For
                // example, index 9 of an 8-entry table uses entry 0.
                for (simIndex = 0; simIndex < receiveQueue.Count; simIndex++)
                {
                    DeviceCommand simCommand = receiveQueue[simIndex];
                    string simResult = string.Empty;
                    if (EcuHelpers.ToHexString(simCommand.Frames[0]) == ResourceStringTable.LoadString(-800794193))
                    {
                        simResult = ParseSegment(EcuHelpers.FromHexString(ResourceStringTable.LoadString(-800759512)), simCommand.Options, simCommand.SkipBytes, simCommand.MaxLength, simCommand.Keys);
                    }
                    else if (EcuHelpers.ToHexString(simCommand.Frames[0]) == ResourceStringTable.LoadString(-800794163))
                    {
                        simResult = ParseSegment(EcuHelpers.FromHexString(ResourceStringTable.LoadString(-800759137)), simCommand.Options, simCommand.SkipBytes, simCommand.MaxLength, simCommand.Keys);
                    }
                    else if (EcuHelpers.ToHexString(simCommand.Frames[0]) == ResourceStringTable.LoadString(-800794505))
                    {
                        simResult = ParseSegment(EcuHelpers.FromHexString(ResourceStringTable.LoadString(-800759061)), simCommand.Options, simCommand.SkipBytes, simCommand.MaxLength, simCommand.Keys);
                    }
                    else
                    {
                        if (simIndex < simulatedResponses.Length)
                        {
                            simResult = ParseSegment(simulatedResponses[simIndex], simCommand.Options, simCommand.SkipBytes, simCommand.MaxLength, simCommand.Keys);
                        }
                        else
                        {
                            simResult = ParseSegment(simulatedResponses[0], simCommand.Options, simCommand.SkipBytes, simCommand.MaxLength, simCommand.Keys);
                        }
                    }
                    simCommand.SetResult(simResult);
                    // Result code 1770 stores the reply as ecuCode.
                    if (simCommand.ResultCode == 1770)
                    {
                        ecuCode = simResult;
                    }
                }
                // Simulation starts no keep-alive thread, because there is no port to keep awake.
                isClosed = false;
                isConnected = true;
                System.Threading.Thread simPollThread = new System.Threading.Thread(PollLoop);
                simPollThread.Priority = System.Threading.ThreadPriority.Highest;
                simPollThread.Start();
                OnConnected();
                // The simulated connect ends here as a success, with the poll thread running.
                return;
            }
            try
            {
                // The port uses the device name and baud rate from AppSettings, with 8 data bits,
                // no parity and one stop bit.
                port = new System.IO.Ports.SerialPort(AppSettings.DeviceName(), AppSettings.BaudRate(), System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One);
                port.WriteBufferSize = 2;
                port.ReceivedBytesThreshold = 1000;
                port.Handshake = System.IO.Ports.Handshake.None;
                // WriteLine sends this terminator after every command.
                port.NewLine = ResourceStringTable.LoadString(-800758834);
                port.Open();
                SessionLog.Log(ResourceStringTable.LoadString(-800758841), 1);
                SessionLog.Log(ResourceStringTable.LoadString(-800758815), 1);
                // Interface 3 gets longer timeouts during the reset, and later during normal
                // traffic.
                if (AppSettings.InterfaceNumber() == 3)
                {
                    // ReadUntilPrompt keeps reading until the prompt text arrives.
                    // SerialPort.ReadByte throws a TimeoutException after ReadTimeout, so this
                    // value bounds each wait and turns a silent adapter into an exception for the
                    // catch below.
                    port.ReadTimeout = 5000;
                }
                else
                {
                    port.ReadTimeout = 3000;
                }
                // This first command goes through WriteLine, not SendAtCommand. Its reply is only
                // checked for a marker string, a miss is just logged, and the command is not
                // resent.
                WriteLine(ResourceStringTable.LoadString(-800759040));
                SessionLog.Log(ResourceStringTable.LoadString(-800759014), 1);
                string reply = ReadUntilPrompt();
                if (!reply.Contains(ResourceStringTable.LoadString(-800759002)))
                {
                    SessionLog.Log(ResourceStringTable.LoadString(-800758990), 1);
                }
                // When StopRequested is set, these four commands and the second reset are skipped.
                if (!SessionLog.StopRequested)
                {
                    SendAtCommand(ResourceStringTable.LoadString(-800758945));
                    SendAtCommand(ResourceStringTable.LoadString(-800758940));
                    SendAtCommand(ResourceStringTable.LoadString(-800758922));
                    SendAtCommand(ResourceStringTable.LoadString(-800758629));
                    WriteLine(ResourceStringTable.LoadString(-800759040));
                    reply = ReadUntilPrompt();
                }
                // The shorter timeouts set here apply to all traffic after setup, including every
                // Exchange made by the background threads.
                if (AppSettings.InterfaceNumber() == 3)
                {
                    port.ReadTimeout = 2000;
                }
                else
                {
                    port.ReadTimeout = 1500;
                }
                SendAtCommand(ResourceStringTable.LoadString(-800758611));
                SendAtCommand(ResourceStringTable.LoadString(-800758600));
                SendAtCommand(ResourceStringTable.LoadString(-800758605));
                // StopRequested chooses between two commands here, and again in the last setup
                // step below.
                if (SessionLog.StopRequested)
                {
                    SendAtCommand(ResourceStringTable.LoadString(-800758578));
                }
                else
                {
                    SendAtCommand(ResourceStringTable.LoadString(-800758566));
                }
                SendAtCommand(ResourceStringTable.LoadString(-800758570));
                SendAtCommand(ResourceStringTable.LoadString(-800758559));
                SendAtCommand(ResourceStringTable.LoadString(-800758529) + EcuHelpers.ToHexString(address));
                SendAtCommand(ResourceStringTable.LoadString(-800758782) + EcuHelpers.ToHexString(address) + ResourceStringTable.LoadString(-800758768));
                SendAtCommand(ResourceStringTable.LoadString(-800758743));
                SendAtCommand(ResourceStringTable.LoadString(-800758747));
                if (!SessionLog.StopRequested)
                {
                    SendAtCommand(ResourceStringTable.LoadString(-800758734));
                }
                else
                {
                    SendAtCommand(ResourceStringTable.LoadString(-800758705));
                }
                // The session starts only if the reply is positive. For example, [0x06, 0x50,
                // 0x03, ...] passes. [0x03, 0x7F, 0x10, 0x22] fails because index 1 holds 127, and
                // so does an empty reply.
                byte[] sessionReply = Exchange(startSessionRequest);
                if (sessionReply.Length < 3 || sessionReply[1] != 80)
                {
                    throw new System.Exception(ResourceStringTable.LoadString(-800758692));
                }
            }
            catch (System.Exception initError)
            {
                // The specific setup error is kept in failureReason. It is rethrown under one
                // fixed message so the outer catch can tell a setup failure apart from an escape.
                SessionLog.Log(initError.Message, 1);
                failureReason = initError.Message;
                throw new System.Exception(ResourceStringTable.LoadString(-800758671));
            }
            SessionLog.Log(ResourceStringTable.LoadString(-800758391), 1);
            // The escape key is checked again after setup, so a press during the port dialogue
            // still cancels before any thread starts.
            if (dialog != null && dialog.IsEscapePressed())
                throw new Exception(ResourceStringTable.LoadString(-800759542));
            // The keep-alive and poll threads run while isClosed is false. Setting it to false
            // here before Start keeps them from exiting at once.
            if (!probeOnly)
            {
                System.Threading.Thread keepAliveThread = new System.Threading.Thread(KeepAliveLoop);
                keepAliveThread.Priority = System.Threading.ThreadPriority.Highest;
                isClosed = false;
                keepAliveThread.Start();
                System.Threading.Thread pollThread = new System.Threading.Thread(PollLoop);
                pollThread.Priority = System.Threading.ThreadPriority.Highest;
                pollThread.Start();
            }
            int index;
            // The keep-alive thread is already running here. Each read goes through Exchange, so a
            // keep-alive request can fall between two info reads.
            for (index = 0; index < receiveQueue.Count; index++)
            {
                DeviceCommand command = receiveQueue[index];
                string result = ReadValue(command.Frames[0], command.Options, command.SkipBytes, command.MaxLength, command.Keys);
                command.SetResult(result);
                if (command.ResultCode == 1770)
                {
                    ecuCode = result;
                    SessionLog.Log(ResourceStringTable.LoadString(-800758380) + result, 2);
                }

            }
            // On a probe the current command is sent twice, with a 200 ms pause first, and
            // only the last reply is kept in commandResponse.
            if (probeOnly && currentCommand != null)
            {
                System.Threading.Thread.Sleep(200);
                byte[] response = Exchange(currentCommand.Frames[0]);
                commandResponse = EcuHelpers.ToHexString(response);
            }
            if (probeOnly && currentCommand != null)
            {
                byte[] repeatResponse = Exchange(currentCommand.Frames[0]);
                commandResponse = EcuHelpers.ToHexString(repeatResponse);
            }
            // A probe closes through CloseDevice(false) and never sets isConnected or calls
            // OnConnected.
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
        catch (System.Exception ex)
        {
            // Only the escape message replaces failureReason. A setup failure keeps the detail
            // stored by the inner catch.
            if (ex.Message == ResourceStringTable.LoadString(-800759542))
                failureReason = ResourceStringTable.LoadString(-800758343);
            SessionLog.Log(ex.Message, 2);
            SessionLog.Log(ResourceStringTable.LoadString(-800758321), 1);
            // CloseDevice gets false only for the fixed setup-failure message and true for every
            // other exception, such as an escape or a later read error.
            CloseDevice(ex.Message != ResourceStringTable.LoadString(-800758671));

        }
    }
    /// <summary>
    /// This shuts down once. The isClosed flag also ends both
    /// background loops. In simulation it returns early unless force is set.
    /// </summary>
    public override void Disconnect(bool showReason, bool force)
    {
        if (isClosed)
        {
            return;
        }
        SessionLog.Log(ResourceStringTable.LoadString(-800758319) + (showReason ? ResourceStringTable.LoadString(-800758300) : string.Empty), 1);
        // In simulation without force, this returns before isClosed is set, so the simulated poll
        // thread keeps running.
        if (SessionLog.SimulationMode && !force)
        {
            return;
        }
        isClosed = true;
        isConnected = false;
        // The pause gives the polling threads time to see isClosed and stop before the port
        // closes.
        System.Threading.Thread.Sleep(500);
        if (port != null)
        {
            if (port.IsOpen)
            {
                // The closing command waits for an exchange that is still running.
                TakePort();
                try
                {
                    // The finally block closes the port and clears isBusy even when the closing
                    // command throws. That exception then reaches the catch below and is only
                    // logged.
                    try { SendAtCommand(ResourceStringTable.LoadString(-800758519)); } finally { port.Close(); isBusy = false; }
                    SessionLog.Log(ResourceStringTable.LoadString(-800758524), 1);
                }
                catch (System.Exception ex)
                {
                    SessionLog.Log(ResourceStringTable.LoadString(-800758482) + ex.Message, 1);
                }
                SessionLog.Log(ResourceStringTable.LoadString(-800758439), 1);
                SessionLog.Log(ResourceStringTable.LoadString(-800756651), 1);
            }
        }
        // OnDisconnected also runs when the port was never opened.
        OnDisconnected(force);
    }
    /// <summary>
    /// Fetches the fault list, from the canned array in simulation and through Exchange otherwise,
    /// and turns each 4-byte record into a PageRecord with text from ResourceCatalog.
    /// </summary>
    public override List<PageRecord> ReadRecords()
    {
        List<PageRecord> records = new List<PageRecord>();
        byte[] response;
        if (SessionLog.SimulationMode)
        {
            response = simulatedFaultResponse;
        }
        else
        {
            response = Exchange(readFaultsRequest);
        }
        // A reply shorter than 3 bytes, including the empty reply Exchange returns on failure,
        // gives null rather than an empty list.
        if (response.Length < 3)
        {
            SessionLog.Log(ResourceStringTable.LoadString(-800758411), 1);
            return null;
        }
        // The fault reply holds a count at index 2, then 4-byte records starting at index 4: two
        // code bytes, a type byte and a status byte. The loop stops at the count or when fewer
        // than 4 bytes are left.
        int count = response[2];
        int recordIndex = 0;
        int offset = 4;
        byte typeByte = 0;
        // The condition offset < Length - 3 keeps offset + 3 inside the array. In the 12-byte
        // canned reply the count is 2 and records sit at offsets 4 and 8, so 8 < 9 still passes.
        // After ClearFaults the 4-byte reply gives 4 < 1, which is false, so the list is empty.
        for (; recordIndex < count && offset < response.Length - 3; offset += 4, recordIndex++)
        {
            PageRecord record = new PageRecord();
            record.Label = EcuHelpers.ToHexString(new byte[]
            {response[offset],
            response[offset+1]
                }).Replace(ResourceStringTable.LoadString(-800756651), string.Empty);
            record.Kind = response[offset + 3];
            typeByte = response[offset + 2];
            record.Remark = DescribeFaultType(typeByte);
            record.Code = DescribeFaultState(record.Kind);
            record.Comment = DescribeWarningLamp(record.Kind);
            string prefix = string.Empty;
            // The top two bits of the first code byte select one of four prefixes, and the low six
            // bits stay in the code. For example, 0xC1 0x23 gives 0xC1 & 192 = 192, so the fourth
            // prefix is used, and the Note shows the bytes 0x01 0x23.
            if ((response[offset] & 192) == 0)
            {
                prefix = ResourceStringTable.LoadString(-800758111);
            }
            else if ((response[offset] & 192) == 64)
            {
                prefix = ResourceStringTable.LoadString(-800758087);
            }
            else if ((response[offset] & 192) == 128)
            {
                prefix = ResourceStringTable.LoadString(-800758095);
            }
            else if ((response[offset] & 192) == 192)
            {
                prefix = ResourceStringTable.LoadString(-800758071);
            }
            record.Note = prefix + EcuHelpers.ToHexString(new byte[]
            {(byte)(response[offset]&63),
            response[offset+1]
                }).Replace(ResourceStringTable.LoadString(-800756651), string.Empty);
            // The status tests match DescribeFaultState: bit 3 set with bit 0 clear is checked
            // first, otherwise bit 0. A separate tag then follows for bit 7 clear or set.
            if ((record.Kind & 9) == 8)
            {
                record.Tag = record.Tag + ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800758079)) + ResourceStringTable.LoadString(-800756651);
            }
            else if ((record.Kind & 1) == 1)
            {
                record.Tag = record.Tag + ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800758052)) + ResourceStringTable.LoadString(-800756651);
            }
            if ((record.Kind & 128) == 0)
            {
                record.Tag = record.Tag + ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800758057)) + ResourceStringTable.LoadString(-800756651);
            }
            else
            {
                record.Tag = record.Tag + ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800758046)) + ResourceStringTable.LoadString(-800756651);
            }
            records.Add(record);
        }
        return records;
    }
    /// <summary>
    /// Maps fault type bytes 17 through 22 to catalog text. Any other value gives an empty string.
    /// </summary>
    private string DescribeFaultType(byte value)
    {
        string text = string.Empty;
        if (value == 17)
        {
            text = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800758019));
        }
        else if (value == 18)
        {
            text = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800758264));
        }
        else if (value == 19)
        {
            text = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800758269));
        }
        else if (value == 20)
        {
            text = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800758242));
        }
        else if (value == 21)
        {
            text = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800758231));
        }
        else if (value == 22)
        {
            text = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800758236));
        }
        return text;
    }
    /// <summary>
    /// Reads status bits in a fixed order. 0x08 gives the first text. 0x09 fails (value &amp; 9) ==
    /// 8 because the result is 9, so bit 0 selects the second text. 0x00 gives an empty string.
    /// </summary>
    private string DescribeFaultState(byte value)
    {
        string text = string.Empty;
        if ((value & 9) == 8)
        {
            text = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800758209));
        }
        else if ((value & 1) == 1)
        {
            text = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800758198));
        }
        return text;
    }
    /// <summary>
    /// Gives catalog text only when bit 7 of the status byte is set, and an empty string otherwise.
    /// </summary>
    private string DescribeWarningLamp(byte value)
    {
        string text = string.Empty;
        if ((value & 128) != 0)
        {
            text = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800758203));
        }
        return text;
    }
    public override void ClearFaults()
    {
        if (SessionLog.SimulationMode)
        {
            // In simulation, clearing swaps in a reply with no records, so the next ReadRecords
            // returns an empty list.
            simulatedFaultResponse = new byte[] { 3, 89, 2, 207 };
            return;
        }
        byte[] reply = Exchange(clearFaultsRequest);
        // A reply that is not positive (84 at index 1) is only logged. The caller is not told that
        // the clear failed.
        if (reply.Length < 2 || reply[1] != 84)
        {
            SessionLog.Log(ResourceStringTable.LoadString(-800758192), 1);
        }
    }
    /// <summary>
    /// In simulation, after a 3 s pause, only the routine option reports a value. For real traffic,
    /// the option strings are checked in order, so a command carrying both the routine and the
    /// configuration option runs as a routine.
    /// </summary>
    protected override void Send(DeviceCommand command)
    {
        if (SessionLog.SimulationMode)
        {
            System.Threading.Thread.Sleep(3000);
            if (command.Options.Contains(ResourceStringTable.LoadString(-800757880)))
            {
                this.ReportResult(true, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757885)), ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757858)) + ResourceStringTable.LoadString(-800757847));
                return;
            }
            this.ReportResult(false, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757885)), string.Empty);
            return;
        }
        if (command.Options.Contains(ResourceStringTable.LoadString(-800757880)))
        {
            RunRoutine(command);
        }
        else if (command.Options.Contains(ResourceStringTable.LoadString(-800757853)))
        {
            WriteConfiguration(command);
        }
        else
        {
            ExecuteActuation(command);
        }
    }
    /// <summary>
    /// Sends each frame of the command, pausing between frames, and counts positive replies. It
    /// reports failure at once for a negative or empty first reply, and otherwise when no reply was
    /// positive.
    /// </summary>
    private void ExecuteActuation(DeviceCommand command)
    {
        byte[] response = Exchange(command.Frames[0]);
        // The pause between frames defaults to 2000 ms, and two option strings shorten it to 500
        // or 1000 ms.
        int delay = 2000;
        if (command.Options.Contains(ResourceStringTable.LoadString(-800757835)))
        {
            delay = 500;
        }
        else if (command.Options.Contains(ResourceStringTable.LoadString(-800757822)))
        {
            delay = 1000;
        }
        bool allowEmpty = command.Options.Contains(ResourceStringTable.LoadString(-800757795));
        int successCount = 0;
        // The first reply fails when it is negative (127 at index 1), or when it is empty and the
        // command lacks the option that allows an empty reply. Codes 34 and 17 at index 3 choose a
        // detail text. Code 17 is checked last, so it wins if both tests ran.
        if ((!allowEmpty && response.Length == 0) || (response.Length > 1 && response[1] == 127))
        {
            string detail = string.Empty;
            if (response.Length > 3)
            {
                if (response[3] == 34)
                {
                    detail = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757781));
                }
            }
            if (response.Length > 3 && response[3] == 17)
            {
                detail = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757786));
            }
            this.ReportResult(false, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757775)), detail);
            return;
        }
        // With more than two frames, each later frame follows one plain pause.
        if (command.Frames.Length > 2)
        {
            if (response.Length > 1 && response[1] != 127)
            {
                successCount++;
            }
            for (int frameIndex = 1; frameIndex < command.Frames.Length; frameIndex++)
            {
                System.Threading.Thread.Sleep(delay);
                response = Exchange(command.Frames[frameIndex]);
                if (response.Length > 1 && response[1] != 127)
                {
                    successCount++;
                }
            }
        }
        else if (command.Frames.Length == 2)
        {
            if (response.Length > 1 && response[1] != 127)
            {
                successCount++;
            }
            for (int frameIndex = 1; frameIndex < command.Frames.Length; frameIndex++)
            {
                System.Threading.Thread.Sleep(delay);
                // With exactly two frames, only the 2000 ms default adds three more pauses, so 8 s
                // pass before the second frame.
                if (delay > 1000)
                {
                    System.Threading.Thread.Sleep(3 * delay);
                }
                response = Exchange(command.Frames[frameIndex]);
                if (response.Length > 1 && response[1] != 127)
                {
                    successCount++;
                }
            }
        }
        else
        {
            if (response.Length > 1 && response[1] != 127)
            {
                successCount++;
            }
            // A single-frame command waits after its reply: 2000 ms plus four more pauses with the
            // default, 10 s in total. An allowed empty reply adds nothing to successCount, so it
            // still ends as a failure report.
            System.Threading.Thread.Sleep(delay);
            if (delay > 1000)
            {
                System.Threading.Thread.Sleep(4 * delay);
            }
        }
        if (successCount == 0)
        {
            this.ReportResult(false, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757775)), string.Empty);
            return;
        }
        this.ReportResult(false, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757885)), string.Empty);
    }
    /// <summary>
    /// Starts a routine, polls its result every 500 ms while the device answers busy, and reports
    /// the outcome as text. The result byte can be mapped through Keys.
    /// </summary>
    private void RunRoutine(DeviceCommand command)
    {
        // The reply to the start request is never checked. The polling loop overwrites it before
        // it is read.
        byte[] response = Exchange(command.Frames[0]);
        byte[] resultRequest = new byte[] { 0x05, 0x31, 0x03, 0, 0, 0 };
        // The request-results frame copies bytes 3 to 5 of the start frame. Frame 0 must therefore
        // hold at least 6 bytes.
        resultRequest[3] = command.Frames[0][3];
        resultRequest[4] = command.Frames[0][4];
        resultRequest[5] = command.Frames[0][5];
        // 1800 attempts at 500 ms each allow up to 900 s of waiting.
        int attemptsLeft = 1800;
        for (bool waiting = true; attemptsLeft > 0 && waiting; attemptsLeft--)
        {
            System.Threading.Thread.Sleep(500);
            SessionLog.Log(ResourceStringTable.LoadString(-800758004), 1);
            response = Exchange(resultRequest);
            // Polling goes on only while the reply is negative with code 33 or 35 at index 3. Any
            // other reply ends the wait, and so does an empty one.
            if (response.Length <= 3 || response[1] != 127 || (response[3] != 33 && response[3] != 35))
            {
                waiting = false;
            }
        }
        string text = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757972));
        if (response.Length > 4)
        {
            if (response[1] == 113)
            {
                // Each key holds two hex digits of mask, two hex digits of expected value, and
                // then text. The first key whose masked value matches wins, and the last key is
                // used if none matches. For example, with keys "0101Done" and "0000Fail", 0x03
                // gives 0x03 & 0x01 = 1, so the result is "Done".
                if (command.Keys.Length > 0)
                {
                    byte value = response[4];
                    byte mask = 0;
                    byte expected = 0;
                    // commandResponse keeps the raw result byte in hex whatever text the keys
                    // choose.
                    commandResponse = EcuHelpers.ToHexString(response[4]);
                    text = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757858)) + ResourceStringTable.LoadString(-800756651) + EcuHelpers.ToHexString(response[4]);
                    int keyIndex;
                    for (keyIndex = 0; keyIndex < command.Keys.Length; keyIndex++)
                    {
                        mask = byte.Parse(command.Keys[keyIndex].Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
                        expected = byte.Parse(command.Keys[keyIndex].Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
                        if ((value & mask) == expected || keyIndex == command.Keys.Length - 1)
                        {
                            text = command.Keys[keyIndex].Substring(4);
                            break;
                        }
                    }
                }
                else if (response.Length == 5)
                {
                    text = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757858)) + ResourceStringTable.LoadString(-800756651) + EcuHelpers.ToHexString(response[4]);
                }
                else if (response.Length == 6)
                {
                    text = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757858)) + ResourceStringTable.LoadString(-800756651) + EcuHelpers.ToHexString(response[4]) + ResourceStringTable.LoadString(-800756651) + EcuHelpers.ToHexString(response[5]);
                }
                else if (response.Length > 6)
                {
                    text = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757858)) + ResourceStringTable.LoadString(-800756651) + EcuHelpers.ToHexString(response[4]) + ResourceStringTable.LoadString(-800756651) + EcuHelpers.ToHexString(response[5]) + ResourceStringTable.LoadString(-800756651) + EcuHelpers.ToHexString(response[6]);
                }
            }
        }
        this.ReportResult(true, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757885)), text);
    }
    /// <summary>
    /// Read-modify-write. Frame 0 reads the current data, and a copy of frame 1 is filled from
    /// position 4 with the current bytes. Only bytes whose index minus 3 falls in [SkipBytes,
    /// SkipBytes+MaxLength) are changed. In those, the bits of mask Keys[0] are cleared and the new
    /// bits from frame 1 are ORed in.
    /// </summary>
    private void WriteConfiguration(DeviceCommand command)
    {
        // Frame 0 must return at least 4 bytes. A shorter or empty reply, including the empty
        // array Exchange returns on error, reports failure before anything is written.
        byte[] current = Exchange(command.Frames[0]);
        if (current.Length < 4)
        {
            string detail = string.Empty;
            this.ReportResult(false, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757775)), detail);
            return;
        }
        byte[] frame = (byte[])command.Frames[1].Clone();
        for (int position = 4; position < command.Frames[1].Length; position++)
        {
            byte value = 0;
            if (current.Length > position)
            {
                // Outside the window, each byte takes the value just read, or 0 when the read
                // reply is shorter than the frame.
                value = current[position];
            }
            // For example, with SkipBytes 1 and MaxLength 2, only positions 4 and 5 are merged.
            // With Keys[0] starting with "0F" the mask becomes 0xF0, so a current 0xAB becomes
            // 0xA0 | newBits.
            if (command.SkipBytes <= position - 3 && command.SkipBytes + command.MaxLength > position - 3)
            {
                byte newBits = command.Frames[1][position];
                byte mask = byte.Parse(command.Keys[0].Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
                mask = (byte)(mask ^ 0xFF);
                value = (byte)(value & mask);
                value = (byte)(value | newBits);
            }
            // The merge goes into a copy, so the command's own frame keeps the new bits for a
            // repeat run.
            frame[position] = value;
        }
        // The write is framed by one-second pauses, before it is sent and after a positive reply.
        System.Threading.Thread.Sleep(1000);
        current = Exchange(frame);
        // This uses the same failure rules as ExecuteActuation: an empty reply or 127 at index 1
        // fails, with detail text for code 34 or 17.
        if (current.Length == 0 || (current.Length > 1 && current[1] == 127))
        {
            string failure = string.Empty;
            if (current.Length > 3 && current[3] == 34)
            {
                failure = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757781));
            }
            else if (current.Length > 3 && current[3] == 17)
            {
                failure = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757786));
            }
            this.ReportResult(false, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757775)), failure);
            return;
        }
        System.Threading.Thread.Sleep(1000);
        this.ReportResult(false, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757885)), string.Empty);
    }
    /// <summary>
    /// Returns an empty string whenever Exchange fails, because ParseSegment gives empty text for
    /// an empty array.
    /// </summary>
    public override string ReadValue(byte[] request, string format, int offset, int length, string[] keys)
    {
        byte[] response = Exchange(request);
        return ParseSegment(response, format, offset, length, keys);
    }
    /// <summary>
    /// Sends one request in numbered frames and reads back the adapter's text reply. It returns a
    /// byte array whose first byte is the payload count, or an empty array on any error text or a
    /// malformed reply.
    /// </summary>
    private byte[] Transfer(byte[] request)
    {
        // Unread input left from earlier traffic is discarded first, so the next prompt read
        // belongs to this request.
        if (port.BytesToRead > 0)
        {
            port.ReadExisting();
        }
        List<byte> data = new List<byte>();
        if (request.Length < 2)
        {
            return new byte[0];
        }
        List<byte[]> frames = new List<byte[]>();
        // A request of up to 8 bytes goes as one frame without its count byte. For example, {0x03,
        // 0x19, 0x02, 0xFF} is sent as 19 02 FF.
        if (request.Length < 9)
        {
            frames.Add(new byte[request.Length - 1]);
            for (int i = 0; i < request.Length - 1; i++)
            {
                frames[0][i] = request[i + 1];
            }
        }
        else
        {
            // A longer request starts with 0x10 followed by its first seven bytes, count byte
            // included. A 12-byte request then needs one more frame: 0x21 plus bytes 7 to 11, six
            // bytes in all.
            frames.Add(new byte[8]);
            frames[0][0] = 0x10;
            int position = 0;
            for (int column = 1; column < frames[0].Length && position < request.Length; position++, column++)
            {
                frames[0][column] = request[position];
            }
            byte sequence = 0x21;
            // Sequence bytes run from 0x21 to 0x2E, so at most 14 follow-up frames are built. That
            // caps the bytes sent at 7 + 14 × 7 = 105.
            while (position < request.Length && sequence < 0x2F)
            {
                frames.Add(new byte[request.Length - position > 7 ? 8 : request.Length - position + 1]);
                int last = frames.Count - 1;
                frames[last][0] = sequence;
                sequence++;
                for (int innerColumn = 1; innerColumn < frames[last].Length && position < request.Length; position++, innerColumn++)
                {
                    frames[last][innerColumn] = request[position];
                }
            }
        }
        // When StopRequested is set, a multi-frame request sends only its first frame, and the
        // follow-up frames below are skipped as well.
        if (frames.Count > 1 && !SessionLog.StopRequested)
        {
            SendAtCommand(ResourceStringTable.LoadString(-800757977));
            SendAtCommand(ResourceStringTable.LoadString(-800757964));
            SendAtCommand(ResourceStringTable.LoadString(-800757951));
            WriteLine(EcuHelpers.ToHexString(frames[0]));
        }
        else
        {
            WriteLine(EcuHelpers.ToHexString(frames[0]));
        }
        lastActivityTime = SessionLog.ElapsedMilliseconds();
        if (frames.Count > 1 && !SessionLog.StopRequested)
        {
            SessionLog.Log(ResourceStringTable.LoadString(-800757923), 0);
            // Before the rest is sent, the first frame's answer must start with an expected string
            // and contain none of the three error strings. Otherwise one command is sent and the
            // request gives up with an empty array.
            string ack = ReadUntilPrompt();
            if (ack.Contains(ResourceStringTable.LoadString(-800757919)) || ack.Contains(ResourceStringTable.LoadString(-800757889)) || ack.Contains(ResourceStringTable.LoadString(-800778101)) || !ack.StartsWith(ResourceStringTable.LoadString(-800778109)))
            {
                SendAtCommand(ResourceStringTable.LoadString(-800758734));
                return new byte[0];
            }
            for (int frame = 1; frame < frames.Count; frame++)
            {
                // The command sent before the final frame is the same one sent at the end of
                // Connect. Middle frames each wait for a prompt, and the final frame's answer is
                // the reply read below.
                if (frame == frames.Count - 1)
                {
                    SendAtCommand(ResourceStringTable.LoadString(-800758734));
                    WriteLine(EcuHelpers.ToHexString(frames[frame]));
                }
                else
                {
                    WriteLine(EcuHelpers.ToHexString(frames[frame]));
                }
                lastActivityTime = SessionLog.ElapsedMilliseconds();
                if (frame < frames.Count - 1)
                {
                    ReadUntilPrompt();
                }
            }
        }
        string reply = ReadUntilPrompt();
        if (frames.Count > 1 && !SessionLog.StopRequested)
        {
            // After a multi-frame send, two commands are sent to follow it.
            SendAtCommand(ResourceStringTable.LoadString(-800778084));
            SendAtCommand(ResourceStringTable.LoadString(-800758743));
        }
        if (reply.Contains(ResourceStringTable.LoadString(-800757919)) || reply.Contains(ResourceStringTable.LoadString(-800757889)) || reply.Contains(ResourceStringTable.LoadString(-800778101)))
        {
            return new byte[0];
        }
        int pos = 0;
        // Leading lines that start with either of two strings are dropped one by one before the
        // payload line is taken.
        while (reply.StartsWith(ResourceStringTable.LoadString(-800778071)) || reply.StartsWith(ResourceStringTable.LoadString(-800778074)))
        {
            pos = 0;
            for (; pos < reply.Length && (reply[pos] != '\r' && reply[pos] != '\n' && reply[pos] != '>'); pos++)
            {
            }
            reply = reply.Substring(pos + 1);
        }
        pos = 0;
        for (; pos < reply.Length && (reply[pos] != '\r' && reply[pos] != '\n' && reply[pos] != '>'); pos++)
        {
        }
        string line = reply.Substring(0, pos);
        reply = reply.Substring(pos + 1);
        // A three-character line starting with '0' is a header giving the total byte count in its
        // last two hex digits. For example, "014" means 20. If the parse fails the total stays 0,
        // and the check at the end returns an empty array.
        if (line.Length == 3 && line[0] == '0')
        {
            byte total = 0;
            try
            {
                total = EcuHelpers.FromHexString(line.Substring(1))[0];
            }
            catch (System.Exception)
            {

            }
            data.Add(total);
            // Continuation lines must have ':' as their second character, and the hex data after
            // the first two characters is appended.
            while (reply.Length > 2 && reply[1] == ':')
            {
                pos = 0;
                for (; pos < reply.Length && (reply[pos] != '\r' && reply[pos] != '\n' && reply[pos] != '>'); pos++)
                {
                }
                if (pos > 2)
                {
                    line = reply.Substring(2, pos - 2);
                    byte[] bytes = EcuHelpers.FromHexString(line);
                    for (int byteIndex = 0; byteIndex < bytes.Length; byteIndex++)
                    {
                        data.Add(bytes[byteIndex]);
                    }
                }
                reply = reply.Substring(pos + 1);
            }
        }
        else
        {
            // A single-line reply becomes its byte count followed by its bytes, so six payload
            // bytes give [6, b0 … b5].
            byte[] payload = EcuHelpers.FromHexString(line);
            data.Add((byte)payload.Length);
            for (int byteIndex = 0; byteIndex < payload.Length; byteIndex++)
            {
                data.Add(payload[byteIndex]);
            }
        }
        SessionLog.Log(ResourceStringTable.LoadString(-800778061) + EcuHelpers.ToHexString(data.ToArray()), 0);
        byte[] result = new byte[0];
        // The count byte must be above zero and smaller than the number of collected bytes. For
        // [6, b0 … b5] that means 6 < 7, and all 7 bytes are returned. A header of 20 with only 15
        // data bytes gives an empty array.
        if (data.Count > 0 && data[0] > 0 && data[0] < data.Count)
        {
            result = new byte[data[0] + 1];
            for (int copyIndex = 0; copyIndex <= data[0]; copyIndex++)
            {
                result[copyIndex] = data[copyIndex];
            }
        }
        return result;
    }
    /// <summary>
    /// Only one exchange uses the port at a time, guarded by the isBusy flag, so the keep-alive
    /// and poll threads cannot both pass the check. An empty reply is retried once.
    /// </summary>
    private byte[] Exchange(byte[] request)
    {
        byte[] response = null;
        try
        {
            TakePort();
            // lastActivityTime holds the time of the last bus traffic. KeepAliveLoop compares it with
            // idleTimeout, so any exchange puts off the next keep-alive.
            lastActivityTime = SessionLog.ElapsedMilliseconds();
            response = Transfer(request);
            // An empty result, whether from an error string or a malformed reply, triggers exactly
            // one resend of the same request.
            if (response.Length == 0)
            {
                response = Transfer(request);
            }
            lastActivityTime = SessionLog.ElapsedMilliseconds();
            // isBusy is cleared on both the success path and the error path. Otherwise a thrown
            // Transfer would leave both background loops skipping their work for good.
            isBusy = false;
            return response;
        }
        catch (System.Exception ex)
        {
            // A port fault while the session is still up ends it through CloseDevice(true).
            // After a disconnect it only returns an empty array.
            if (!isClosed)
            {
                SessionLog.Log(ex.Message + ResourceStringTable.LoadString(-800778020), 1);
                isBusy = false;
                SessionLog.Log(ResourceStringTable.LoadString(-800778026), 1);
                CloseDevice(true);
            }
            isBusy = false;
            return new byte[0];
        }
    }
    /// <summary>
    /// Picks part of a reply for DecodeValue. The offset is counted from index 3, after the count
    /// byte, the reply code and one more byte.
    /// </summary>
    public string ParseSegment(byte[] response, string format, int offset, int length, string[] keys)
    {
        string text = string.Empty;
        offset += 3;
        if (response.Length <= offset)
        {
            return text;
        }
        // A negative reply gives empty text, except for one format string that still decodes it.
        if (response[1] == 127 && format != ResourceStringTable.LoadString(-800756627))
        {
            return text;
        }
        // The length is capped at the bytes that remain. For example, with offset 1, length 2 and
        // an 8-byte reply, reading starts at index 4 and takes min(4, 2) = 2 bytes.
        int count = response.Length - offset;
        if (length < count)
        {
            count = length;
        }
        byte[] segment = new byte[count];
        int i;
        for (i = 0; i < segment.Length; i++)
        {
            segment[i] = response[i + offset];
        }
        text = this.DecodeValue(segment, format, keys);
        return text;
    }
    /// <summary>
    /// Logs the line, writes it one character per Write call, and then writes the port's NewLine.
    /// </summary>
    private void WriteLine(string line)
    {
        SessionLog.Log(ResourceStringTable.LoadString(-800777992) + line, 0);
        for (int i = 0; i < line.Length; i++)
        {
            port.Write(line.Substring(i, 1));
        }
        port.Write(port.NewLine);
    }
    /// <summary>
    /// If the confirmation text is missing, the command is resent once, and only when InterfaceNumber is
    /// 3. The second reply is not checked.
    /// </summary>
    private void SendAtCommand(string command)
    {
        WriteLine(command);
        // The confirmation is looked for anywhere in the reply text, not only at its end. Every
        // call also updates lastActivityTime.
        string reply = ReadUntilPrompt();
        if (!reply.Contains(ResourceStringTable.LoadString(-800777995)))
        {
            SessionLog.Log(ResourceStringTable.LoadString(-800778226) + command + ResourceStringTable.LoadString(-800778234), 0);
            if (AppSettings.InterfaceNumber() == 3)
            {
                WriteLine(command);
                reply = ReadUntilPrompt();
            }
        }
        lastActivityTime = SessionLog.ElapsedMilliseconds();
    }
    /// <summary>
    /// Gathers characters until the buffer ends with the prompt string. The loop has no exit of its
    /// own, so it relies on ReadByte's timeout exception when the prompt never comes.
    /// </summary>
    private string ReadUntilPrompt()
    {
        string buffer = string.Empty;
        while (!buffer.EndsWith(ResourceStringTable.LoadString(-800778218)))
        {
            buffer += (char)port.ReadByte();
        }
        SessionLog.Log(ResourceStringTable.LoadString(-800778194) + buffer, 0);
        return buffer;
    }
    /// <summary>
    /// Runs until isClosed is set, and starts a cycle once PollPeriod has passed since LastPollTime
    /// and the port is not busy. Each cycle stores a result on every enabled send-queue command and
    /// updates the poll timing.
    /// </summary>
    private void PollLoop()
    {
        SessionLog.Log(ResourceStringTable.LoadString(-800778177), 1);
        // Setting LastPollTime to 0 makes the first cycle run on the first check.
        SessionLog.LastPollTime = 0;
        // The cache lives for one cycle, so commands sharing a request frame cause only one bus
        // exchange per cycle. The response is cached even when it is empty.
        SortedList<string, byte[]> cache = new SortedList<string, byte[]>();
        while (!isClosed)
        {
            System.Threading.Thread.Sleep(50);
            // A closed or missing port ends the loop, except in simulation, where no port exists.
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
                // With SendPollCommands off, the period restarts and nothing is sent.
                if (!SessionLog.SendPollCommands)
                {
                    System.Threading.Thread.Sleep(100);
                    continue;
                }
                else
                {
                    int i;
                    for (i = 0; i < sendQueue.Count; i++)
                    {
                        DeviceCommand command = sendQueue[i];
                        if (command.Enabled)
                        {
                            if (SessionLog.SimulationMode)
                            {
                                byte[][] simulated = new[] {
                                    new byte[] { 0x04,0x61, 0x48, 1, 14 },
                                        new byte[] { 0x0D, 0x5A,145, 53, 53, 49, 56, 56, 50, 49, 52, 32, 32, 32 },
                                        new byte[] { 0x0D, 0x5A,146, 48, 50, 56 ,49, 48, 49, 49, 52, 50, 49, 32 },
                                        new byte[] { 0x03,0x5A, 147, 0 },
                                        new byte[] { 0x0D, 0x5A,148, 49, 48, 51, 55, 51, 54, 55, 55 ,57 ,48, 32 },
                                        new byte[] { 0x04,0x5A, 149, 160, 68 },
                                        new byte[] { 0x06,0x5A, 153, 32, 3, 7, 19 },
                                        new byte[] { 0x03,0x61, 0x32, 118 },
                                        new byte[] { 0x06,0x5A, 5, 9, 17, 31 ,37 ,9, 17, 31 , 33, 21 },
                                };
                                // A random value from 0 to 99 is stored first, and only commands
                                // matching one of four tests overwrite it with a decoded canned
                                // reply.
                                command.SetResult(random.Next(0, 100) + string.Empty);
                                if (command.Protocol == ResourceStringTable.LoadString(-800778156))
                                {
                                    command.SetResult(ParseSegment(simulated[0], command.Options, command.SkipBytes, command.MaxLength, command.Keys));
                                }
                                else if (command.Options.StartsWith(ResourceStringTable.LoadString(-800756291)))
                                {
                                    command.SetResult(ParseSegment(simulated[0], command.Options, command.SkipBytes, command.MaxLength, command.Keys));
                                }
                                else if (command.Options.StartsWith(ResourceStringTable.LoadString(-800756280)))
                                {
                                    command.SetResult(ParseSegment(simulated[6], command.Options, command.SkipBytes, command.MaxLength, command.Keys));
                                }
                                else if (command.Title == ResourceStringTable.LoadString(-800778132))
                                {
                                    command.SetResult(ParseSegment(simulated[7], command.Options, command.SkipBytes, command.MaxLength, command.Keys));
                                }
                                System.Threading.Thread.Sleep(50);
                            }
                            else
                            {
                                if (cache.ContainsKey(EcuHelpers.ToHexString(command.Frames[0])))
                                {
                                    byte[] cached = cache[EcuHelpers.ToHexString(command.Frames[0])];
                                    command.SetResult(ParseSegment(cached, command.Options, command.SkipBytes, command.MaxLength, command.Keys));
                                }
                                else
                                {
                                    byte[] response = Exchange(command.Frames[0]);
                                    command.SetResult(ParseSegment(response, command.Options, command.SkipBytes, command.MaxLength, command.Keys));
                                    cache.Add(EcuHelpers.ToHexString(command.Frames[0]), response);
                                }
                                // isClosed is checked after every real exchange, so a failure that
                                // closed the device inside Exchange stops the cycle at once.
                                if (isClosed)
                                {
                                    SessionLog.Log(ResourceStringTable.LoadString(-800778122), 1);
                                    return;
                                }
                            }
                        }
                    }
                    if (SessionLog.AdaptivePolling && SessionLog.Samples.Count > 0)
                    {
                        SessionLog.CurrentSample().AddSample(SessionLog.ElapsedMilliseconds());
                    }
                    isUpdated = true;
                    int duration = SessionLog.ElapsedMilliseconds() - SessionLog.LastPollTime;
                    if (duration > SessionLog.MaxPollDuration)
                    {
                        SessionLog.MaxPollDuration = duration;
                    }
                    // Without adaptive polling, MaxPollDuration is raised and then lowered to this
                    // cycle's time, so the next period equals the last duration. For example, a
                    // 420 ms cycle sets PollPeriod to 420. With adaptive polling, MaxPollDuration
                    // only grows.
                    if (!SessionLog.AdaptivePolling)
                    {
                        if (duration < SessionLog.MaxPollDuration)
                        {
                            SessionLog.MaxPollDuration = duration;
                        }
                        SessionLog.PollPeriod = SessionLog.MaxPollDuration;
                    }
                    cache.Clear();
                }
            }
        }
        SessionLog.Log(ResourceStringTable.LoadString(-800777830), 1);
    }
    /// <summary>
    /// Sends keepAliveRequest whenever the bus has been idle longer than idleTimeout and no
    /// exchange holds the port. It closes the device after repeated failed replies.
    /// </summary>
    private void KeepAliveLoop()
    {
        SessionLog.Log(ResourceStringTable.LoadString(-800777813), 1);
        while (!isClosed)
        {
            // Checks every 10 ms, and stops when the port is closed or missing.
            System.Threading.Thread.Sleep(10);
            if (port == null || !port.IsOpen)
            {
                SessionLog.Log(ResourceStringTable.LoadString(-800777796), 1);
                return;
            }
            if (SessionLog.ElapsedMilliseconds() > lastActivityTime + idleTimeout && !isBusy)
            {
                byte[] reply = Exchange(keepAliveRequest);
                // The positive reply is 126 at index 1. For example, a negative reply raises the
                // count to 1, and an empty reply after it raises the count to 2, which closes the
                // device.
                if (reply.Length < 2 || reply[1] != 126)
                {
                    SessionLog.Log(ResourceStringTable.LoadString(-800777792), 1);
                    failureCount++;
                    // The session ends only after at least two failures in a row, where
                    // the latest one has no reply at all. Any good reply resets the counter.
                    if (reply.Length == 0 && failureCount > 1)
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
