/*
 * Talks to a control unit over a serial adapter: requests are sent as hex text lines, adapter
 * command strings set the adapter up, and each reply is turned back into a byte array whose first
 * byte is its length. Connect opens the port, sets up the adapter, opens a session and reads every
 * receive-queue command once. On a full connect it also starts a keep-alive thread and an
 * acquisition thread. All of these go through SendRequest, Exchange and ReadResponse on the one
 * port. isClosed is the shared stop flag, while isBusy and lastActivityTime coordinate the
 * threads. Simulation mode answers from canned replies, so the same decoding and result paths run
 * without hardware.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;

/// <summary>
/// port, isClosed, isConnected, isBusy, lastActivityTime, sendQueue, receiveQueue, failureReason,
/// commandResponse, ecuCode and failureCount are inherited, and the connect, polling and keep-alive
/// code below shares them.
/// </summary>
public sealed class SerialReader : SerialDevice4 {
    private string label;
    /// <summary>
    /// Milliseconds of bus silence after lastActivityTime before KeepAliveLoop sends
    /// keepAliveRequest.
    /// </summary>
    private int keepAliveInterval;
    /// <summary>
    /// Every request array starts with its own length byte, e.g. { 0x02, 0x3E, 0x00 } holds two
    /// payload bytes; Exchange drops that byte for single-frame sends and keeps it in the first
    /// frame of multi-frame sends.
    /// </summary>
    private byte[] keepAliveRequest;
    private byte[] startSessionRequest;
    private byte[] simulatedFaultReply;
    /// <summary>
    /// Read-faults request whose reply ReadRecords parses; replies use the same length-first layout
    /// as requests.
    /// </summary>
    private byte[] readFaultsRequest;
    private byte[] clearFaultsRequest;

    /// <summary>
    /// UDS requests: an extended session, tester present after 2 s of silence, and a canned
    /// two-fault reply for simulation.
    /// </summary>
    public SerialReader(byte address, List<DeviceCommand> infoCommands, List<DeviceCommand> paramCommands) {
        // infoCommands become receiveQueue, which Connect reads once, and paramCommands become
        // sendQueue, which AcquisitionLoop polls every cycle.
        keepAliveInterval = 2000;
        keepAliveRequest = new byte[] { 0x02, 0x3E, 0x00 };
        startSessionRequest = new byte[] { 0x02, 0x10, 0x03 };
        simulatedFaultReply = new byte[] { 0x0B, 0x59, 0x02, 0xCF, 0x01, 0x23, 0x45, 0x2F, 0x42, 0x10, 0x00, 0x08 };
        readFaultsRequest = new byte[] { 0x03, 0x19, 0x02, 0xFF };
        clearFaultsRequest = new byte[] { 0x04, 0x14, 0xFF, 0xFF, 0xFF };
        this.address = address;
        sendQueue = paramCommands;
        receiveQueue = infoCommands;
    }

    /// <summary>
    /// Opens the session, or in simulation fills every queued receive command from canned replies.
    /// Without probeOnly, it waits about 0.5 s first and honours Escape.
    /// </summary>
    public override void Connect(WarningDialog dialog, bool probeOnly) {
        // Without probeOnly this waits five 100 ms steps. Escape is checked before each step, and
        // pressing it throws the message that the outer catch recognises.
        int attempt = 0;
        byte[][] replies = null;
        int index = 0;
        DeviceCommand command = null;
        string value = null;
        byte[][] simulated = null;
        try {
            if (!probeOnly) {
                for (attempt = 0; attempt < 5; ++attempt) {
                    if ((dialog != null) && dialog.IsEscapePressed()) {
                        throw new System.Exception(ResourceStringTable.LoadString(-800759542));
                    }
                    System.Threading.Thread.Sleep(100);
                }
            }
            // Simulation needs no port and returns before any serial setup; unlike a real connect
            // it starts the acquisition thread even when probeOnly is set, and it never starts the
            // keep-alive thread.
            if (SessionLog.SimulationMode) {
                simulated = new byte[8][];
                simulated[0] = new byte[9] { 0x08, 0x62, 0xF1, 0xA5, 0x7C, 0x86, 0x4F, 0xFF, 0xFF };
                simulated[1] = new byte[14] { 0x0D, 0x5A, 0x91, 0x35, 0x35, 0x31, 0x38, 0x38, 0x32, 0x31, 0x34, 0x20, 0x20, 0x20 };
                simulated[2] = new byte[14] { 0x0D, 0x5A, 0x92, 0x30, 0x32, 0x38, 0x31, 0x30, 0x31, 0x31, 0x34, 0x32, 0x31, 0x20 };
                simulated[3] = new byte[4] { 0x03, 0x5A, 0x93, 0x00 };
                simulated[4] = new byte[14] { 0x0D, 0x5A, 0x94, 0x31, 0x30, 0x33, 0x37, 0x33, 0x36, 0x37, 0x37, 0x39, 0x30, 0x20 };
                simulated[5] = new byte[5] { 0x04, 0x5A, 0x95, 0xA0, 0x44 };
                simulated[6] = new byte[7] { 0x06, 0x5A, 0x99, 0x20, 0x03, 0x07, 0x13 };
                simulated[7] = new byte[7] { 0x06, 0x5A, 0x99, 0x20, 0x03, 0x07, 0x13 };
                replies = simulated;
                System.Threading.Thread.Sleep(2000);
                SessionLog.Log(ResourceStringTable.LoadString(-800759548), 1);
                // Receive commands map by position onto the eight canned replies, and any command
                // past the eighth reuses reply 0. For example, with ten commands, commands 8 and 9
                // both decode simulated[0].
                for (index = 0; index < receiveQueue.Count; ++index) {
                    command = receiveQueue[index];
                    value = string.Empty;
                    if (index < replies.Length) {
                        value = DecodePayload(replies[index], command.Options, command.SkipBytes, command.MaxLength, command.Keys);
                    } else {
                        value = DecodePayload(replies[0], command.Options, command.SkipBytes, command.MaxLength, command.Keys);
                    }
                    command.SetResult(value);
                    // A command whose ResultCode is 1770 also stores its decoded value in ecuCode,
                    // here and in the real read loop further down.
                    if (command.ResultCode == 1770) {
                        ecuCode = value;
                    }
                }
                isClosed = false;
                isConnected = true;
                System.Threading.Thread simulationThread = new System.Threading.Thread(AcquisitionLoop);
                simulationThread.Priority = System.Threading.ThreadPriority.Highest;
                simulationThread.Start();
                OnConnected();
                // The simulated connect ends here as a success, with the acquisition thread
                // running.
                return;
            }
            try {
                // SerialPort and its Open come from System.IO.Ports, and Open throws if the named
                // port cannot be opened; the inner catch turns any such failure into the common
                // init-failure message.
                port = new SerialPort(AppSettings.DeviceName(), AppSettings.BaudRate(), Parity.None, 8, StopBits.One);
                port.WriteBufferSize = 2;
                port.ReceivedBytesThreshold = 1000;
                port.Handshake = Handshake.None;
                port.NewLine = ResourceStringTable.LoadString(-800758834);
                port.Open();
                SessionLog.Log(ResourceStringTable.LoadString(-800758841), 1);
                SessionLog.Log(ResourceStringTable.LoadString(-800758815), 1);
                // Interface 3 gets longer timeouts and one retry in SendAtCommand.
                if (AppSettings.InterfaceNumber() == 3) {
                    // ReadTimeout bounds each single ReadByte inside ReadResponse, so a silent
                    // adapter makes that ReadByte throw TimeoutException rather than hang. The
                    // longer first-phase value covers the adapter's start-up replies, and it is
                    // shortened once those are done.
                    port.ReadTimeout = 5000;
                } else {
                    port.ReadTimeout = 3000;
                }
                WriteCommand(ResourceStringTable.LoadString(-800759040));
                SessionLog.Log(ResourceStringTable.LoadString(-800759014), 1);
                // A banner without the expected text is only logged; setup carries on either way.
                string banner = ReadResponse();
                if (!banner.Contains(ResourceStringTable.LoadString(-800759002))) {
                    SessionLog.Log(ResourceStringTable.LoadString(-800758990), 1);
                }
                if (!SessionLog.StopRequested) {
                    SendAtCommand(ResourceStringTable.LoadString(-800758945));
                    SendAtCommand(ResourceStringTable.LoadString(-800758940));
                    SendAtCommand(ResourceStringTable.LoadString(-800777639));
                    SendAtCommand(ResourceStringTable.LoadString(-800758629));
                    WriteCommand(ResourceStringTable.LoadString(-800759040));
                    banner = ReadResponse();
                }
                if (AppSettings.InterfaceNumber() == 3) {
                    port.ReadTimeout = 2000;
                } else {
                    port.ReadTimeout = 1500;
                }
                SendAtCommand(ResourceStringTable.LoadString(-800758611));
                SendAtCommand(ResourceStringTable.LoadString(-800758600));
                SendAtCommand(ResourceStringTable.LoadString(-800758605));
                if (SessionLog.StopRequested) {
                    SendAtCommand(ResourceStringTable.LoadString(-800758578));
                } else {
                    SendAtCommand(ResourceStringTable.LoadString(-800758566));
                }
                SendAtCommand(ResourceStringTable.LoadString(-800758570));
                SendAtCommand(ResourceStringTable.LoadString(-800758559));
                // The control-unit address is inserted as hex into the next two adapter commands,
                // so every later request is sent to that address.
                SendAtCommand(ResourceStringTable.LoadString(-800758529) + EcuHelpers.ToHexString(address));
                SendAtCommand(ResourceStringTable.LoadString(-800758782) + EcuHelpers.ToHexString(address) + ResourceStringTable.LoadString(-800758768));
                SendAtCommand(ResourceStringTable.LoadString(-800758743));
                if (!SessionLog.StopRequested) {
                    SendAtCommand(ResourceStringTable.LoadString(-800758734));
                } else {
                    SendAtCommand(ResourceStringTable.LoadString(-800758705));
                }
                // The session reply must have at least 7 bytes, byte 1 must equal 80 (0x50, the
                // positive answer to the 0x10 session request) and byte 6 must equal 244; anything
                // else is treated as an init failure.
                byte[] sessionReply = SendRequest(startSessionRequest);
                if (sessionReply.Length < 7 ||
                            sessionReply[1] != 80 ||
                            sessionReply[6] != 244) {
                    throw new System.Exception(ResourceStringTable.LoadString(-800758692));
                }
            } catch (System.Exception initError) {
                SessionLog.Log(initError.Message, 1);
                failureReason = initError.Message;
                throw new System.Exception(ResourceStringTable.LoadString(-800758671));
            }
            SessionLog.Log(ResourceStringTable.LoadString(-800758391), 1);
            // This Escape check also runs on a probe, even though the waiting loop above did not.
            if ((dialog != null) && dialog.IsEscapePressed()) {
                throw new System.Exception(ResourceStringTable.LoadString(-800759542));
            }
            // Background threads start only on a full connect, not on a probe.
            if (!probeOnly) {
                System.Threading.Thread keepAliveThread = new System.Threading.Thread(KeepAliveLoop);
                keepAliveThread.Priority = System.Threading.ThreadPriority.Highest;
                // isClosed false is the run condition both loops wait on; it must be false
                // before they start.
                isClosed = false;
                keepAliveThread.Start();
                System.Threading.Thread acquisitionThread = new System.Threading.Thread(AcquisitionLoop);
                acquisitionThread.Priority = System.Threading.ThreadPriority.Highest;
                acquisitionThread.Start();
            }
            // On a full connect these reads run while both background threads already exist, and
            // all of them meet on the port through SendRequest.
            for (int i = 0; i < receiveQueue.Count; ++i) {
                DeviceCommand request = receiveQueue[i];
                string result = ReadValue(request.Frames[0], request.Options, request.SkipBytes, request.MaxLength, request.Keys);
                request.SetResult(result);
                if (request.ResultCode == 1770) {
                    ecuCode = result;
                    SessionLog.Log(ResourceStringTable.LoadString(-800758380) + result, 2);
                }
            }
            // On a probe the current command is sent once and its raw reply kept in
            // commandResponse, then the device is closed again.
            if (probeOnly && (currentCommand != null)) {
                System.Threading.Thread.Sleep(200);
                // Frames[0] of currentCommand is sent as is, and its reply bytes are stored as hex
                // text.
                byte[] reply = SendRequest(currentCommand.Frames[0]);
                commandResponse = EcuHelpers.ToHexString(reply);
            }
            if (probeOnly) {
                CloseDevice(false);
            } else {
                isConnected = true;
                OnConnected();
            }
        } catch (System.Exception error) {
            // Escape maps failureReason to its own message; other errors keep whatever
            // failureReason already holds, such as the init error's text.
            if (error.Message == ResourceStringTable.LoadString(-800759542)) {
                failureReason = ResourceStringTable.LoadString(-800758343);
            }
            SessionLog.Log(error.Message, 2);
            SessionLog.Log(ResourceStringTable.LoadString(-800758321), 1);
            // CloseDevice gets false only for the common init-failure message, and true for Escape
            // and every other error.
            CloseDevice(error.Message != ResourceStringTable.LoadString(-800758671));
        }
    }

    /// <summary>
    /// Ends the session once. A second call returns at once, since isClosed is set before the
    /// port is closed. Simulation ignores it unless force is set.
    /// </summary>
    public override void Disconnect(bool showReason, bool force) {
        System.Exception closeError = null;
        if (isClosed) return;
        SessionLog.Log(ResourceStringTable.LoadString(-800758319) + (showReason ? ResourceStringTable.LoadString(-800758300) : string.Empty), 1);
        // In simulation without force this returns after logging and leaves isClosed false, so the
        // acquisition thread keeps running.
        if (SessionLog.SimulationMode && !force) return;
        // Setting isClosed first stops both loops at their next check and makes a repeated call
        // return at the top.
        isClosed = true;
        isConnected = false;
        System.Threading.Thread.Sleep(500);
        if (port != null) {
            if (port.IsOpen) {
                // The closing command waits for an exchange that is still running.
                TakePort();
                try {
                    // The port is closed and isBusy cleared in finally, so both happen even when
                    // the closing command throws; that exception is then logged by the catch
                    // below.
                    try { SendAtCommand(ResourceStringTable.LoadString(-800758519)); } finally { port.Close(); isBusy = false; }
                    SessionLog.Log(ResourceStringTable.LoadString(-800758524), 1);
                } catch (System.Exception error) {
                    closeError = error;
                    SessionLog.Log(ResourceStringTable.LoadString(-800758482) + closeError.Message, 1);
                }
                SessionLog.Log(ResourceStringTable.LoadString(-800758439), 1);
                SessionLog.Log(ResourceStringTable.LoadString(-800756651), 1);
            }
        }
        // OnDisconnected runs whether or not a port was open.
        OnDisconnected(force);
    }

    /// <summary>
    /// Returns null when the reply is shorter than 3 bytes, and otherwise one PageRecord per fault
    /// entry, which may be an empty list.
    /// </summary>
    public override System.Collections.Generic.List<PageRecord> ReadRecords() {
        System.Collections.Generic.List<PageRecord> records = new System.Collections.Generic.List<PageRecord>();
        byte[] reply = null;
        if (SessionLog.SimulationMode) {
            reply = simulatedFaultReply;
        } else {
            reply = SendRequest(readFaultsRequest);
        }
        if (reply.Length < 3) {
            SessionLog.Log(ResourceStringTable.LoadString(-800758411), 1);
            return null;
        }
        // The entry count is read from byte 2. In the simulated reply this is 0x02, so the eight
        // bytes after 0xCF give two records.
        int count = reply[2];
        // Each fault takes 4 bytes from reply[4]: two code bytes, a failure-type byte and a status
        // byte. The loop stops at reply[2] faults or when fewer than 4 bytes remain.
        for (int found = 0, offset = 4; found < count && offset < reply.Length - 3; offset += 4, found++) {
            byte failureType = 0;
            PageRecord record = new PageRecord();
            // Label is the two code bytes as hex, with the separator string removed.
            record.Label = EcuHelpers.ToHexString(new byte[2] { reply[offset], reply[offset + 1] }).Replace(ResourceStringTable.LoadString(-800756651), string.Empty);
            record.Kind = reply[offset + 3];
            failureType = reply[offset + 2];
            record.Remark = GetFailureDescription(failureType);
            record.Code = GetLampStatus(record.Kind);
            record.Comment = GetConfirmation(record.Kind);
            string prefix = string.Empty;
            // The top two bits of the first code byte choose one of four prefixes, and Note is
            // that prefix plus the code with those bits cleared. For example, 0x42 0x10 takes the
            // 0x40 prefix and then the hex of 0x02 0x10.
            if ((reply[offset] & 0xC0) == 0x00) {
                prefix = ResourceStringTable.LoadString(-800758111);
            } else if ((reply[offset] & 0xC0) == 0x40) {
                prefix = ResourceStringTable.LoadString(-800758087);
            } else if ((reply[offset] & 0xC0) == 0x80) {
                prefix = ResourceStringTable.LoadString(-800758095);
            } else if ((reply[offset] & 0xC0) == 0xC0) {
                prefix = ResourceStringTable.LoadString(-800758071);
            }
            record.Note = prefix + EcuHelpers.ToHexString(new byte[2] { (byte)(reply[offset] & 0x3F), reply[offset + 1] }).Replace(ResourceStringTable.LoadString(-800756651), string.Empty);
            // The status byte gives up to two Tag parts. Bit pattern 0x08 without 0x01 picks the
            // first text, else bit 0x01 picks the second, and bit 0x80 chooses between the last
            // two. For example, status 0x2F gets the second and third texts, and 0x08 gets the
            // first and third.
            if ((record.Kind & 0x9) == 0x8) {
                record.Tag += ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800758079)) + ResourceStringTable.LoadString(-800756651);
            } else if ((record.Kind & 0x1) == 0x1) {
                record.Tag += ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800758052)) + ResourceStringTable.LoadString(-800756651);
            }
            if ((record.Kind & 0x80) == 0) {
                record.Tag += ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800758057)) + ResourceStringTable.LoadString(-800756651);
            } else {
                record.Tag += ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800758046)) + ResourceStringTable.LoadString(-800756651);
            }
            records.Add(record);
        }
        return records;
    }

    /// <summary>
    /// Only failure-type bytes 0x11 to 0x16 get a description; every other value gives an empty
    /// string, as 0x45 and 0x00 do in the simulated reply.
    /// </summary>
    private string GetFailureDescription(byte failureType) {
        string description = string.Empty;
        if (failureType == 0x11) {
            description = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800758019));
        } else if (failureType == 0x12) {
            description = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800758264));
        } else if (failureType == 0x13) {
            description = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800758269));
        } else if (failureType == 0x14) {
            description = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800758242));
        } else if (failureType == 0x15) {
            description = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800758231));
        } else if (failureType == 0x16) {
            description = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800758236));
        }
        return description;
    }

    /// <summary>
    /// Uses the same 0x08/0x01 status bit tests as the Tag code in ReadRecords, so Code and Tag
    /// agree for each record.
    /// </summary>
    private string GetLampStatus(byte status) {
        string description = string.Empty;
        if ((status & 0x9) == 0x8) {
            description = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800758209));
        } else if ((status & 0x1) == 0x1) {
            description = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800758198));
        }
        return description;
    }

    /// <summary>
    /// Returns text only when status bit 0x80 is set, and an empty string otherwise.
    /// </summary>
    private string GetConfirmation(byte status) {
        string description = string.Empty;
        if ((status & 0x80) != 0) {
            description = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800758203));
        }
        return description;
    }

    public override void ClearFaults() {
        if (SessionLog.SimulationMode) {
            // Simulated clearing swaps in a reply with no fault bytes. ReadRecords then finds no
            // bytes at position 4 and returns an empty list, even though byte 2 still reads 2.
            simulatedFaultReply = new byte[] { 0x03, 0x59, 0x02, 0xCF };
        } else {
            byte[] reply = SendRequest(clearFaultsRequest);
            // Success requires byte 1 to equal 84 (0x54, the positive answer to the 0x14 clear
            // request); a failure is only logged and nothing is thrown.
            if (reply.Length < 2 || reply[1] != 84) {
                SessionLog.Log(ResourceStringTable.LoadString(-800758192), 1);
            }
        }
    }

    /// <summary>
    /// Picks the path from the command's Options: one option string leads to RunActuatorTest,
    /// another to RunLumpedFunction, and anything else to RunRoutine. Simulation skips the bus and
    /// only reports after a 3 s pause.
    /// </summary>
    protected override void Send(DeviceCommand command) {
        if (SessionLog.SimulationMode) {
            System.Threading.Thread.Sleep(3000);
            DeviceCommand current = command;
            if (current.Options.Contains(ResourceStringTable.LoadString(-800757880))) {
                ReportResult(true, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757885)), ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757858)) + ResourceStringTable.LoadString(-800757847));
            } else {
                ReportResult(false, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757885)), string.Empty);
            }

        } else {
            if (command.Options.Contains(ResourceStringTable.LoadString(-800757880))) {
                RunActuatorTest(command);
            } else if (command.Options.Contains(ResourceStringTable.LoadString(-800757853))) {
                RunLumpedFunction(command);
            } else {
                RunRoutine(command);
            }
        }
    }

    /// <summary>
    /// The delay between frames is 2000 ms by default, or 500 or 1000 ms when the matching option
    /// string is present.
    /// </summary>
    private void RunRoutine(DeviceCommand command) {
        byte[] reply = SendRequest(command.Frames[0]);
        int delay = 2000;
        if (command.Options.Contains(ResourceStringTable.LoadString(-800757835))) {
            delay = 500;
        } else if (command.Options.Contains(ResourceStringTable.LoadString(-800757822))) {
            delay = 1000;
        }
        bool isCalculation = command.Options.Contains(ResourceStringTable.LoadString(-800757795));
        int accepted = 0;
        // An empty reply fails at once unless the calculation option is set, and a negative reply
        // (0x7F in byte 1) always fails. NRC 0x22 and 0x11 in byte 3 each add their own reason
        // text.
        if ((!isCalculation && reply.Length == 0) || (reply.Length > 1 && reply[1] == 0x7F)) {
            string reason = string.Empty;
            if (reply.Length > 3) {
                if (reply[3] == 0x22) {
                    reason = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757781));
                } else if (reply[3] == 0x11) {
                    reason = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757786));
                }
            }
            ReportResult(false, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757775)), reason);
            return;
        }
        // accepted counts the replies that are non-empty and not negative, across all frames. The
        // command fails only when none were accepted.
        if (command.Frames.Length > 2) {
            if (reply.Length > 1 && reply[1] != 0x7F) {
                ++accepted;
            }
            for (int i = 1; i < command.Frames.Length; ++i) {
                System.Threading.Thread.Sleep(delay);
                reply = SendRequest(command.Frames[i]);
                if (reply.Length > 1 && reply[1] != 0x7F) {
                    ++accepted;
                }

            }
        } else if (command.Frames.Length == 2) {
            if (reply.Length > 1 && reply[1] != 0x7F) {
                ++accepted;
            }
            for (int i = 1; i < command.Frames.Length; ++i) {
                System.Threading.Thread.Sleep(delay);
                // With two frames and the default 2000 ms delay, the second frame waits 2000 +
                // 6000 = 8000 ms; a 500 or 1000 ms delay waits just that long.
                if (delay > 1000) {
                    System.Threading.Thread.Sleep(3 * delay);
                }
                reply = SendRequest(command.Frames[i]);
                if (reply.Length > 1 && reply[1] != 0x7F) {
                    ++accepted;
                }
            }
        } else {
            if (reply.Length > 1 && reply[1] != 0x7F) {
                ++accepted;
            }
            System.Threading.Thread.Sleep(delay);
            // A single frame with the default delay waits 2000 + 8000 = 10000 ms before reporting.
            if (delay > 1000) {
                System.Threading.Thread.Sleep(4 * delay);
            }
        }
        if (accepted == 0) {
            ReportResult(false, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757775)), string.Empty);
        } else {
            // Both outcomes call ReportResult with false as the first argument and differ only in
            // the text chosen.
            ReportResult(false, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757885)), string.Empty);
        }
    }

    private void RunActuatorTest(DeviceCommand command) {
        byte[] reply = SendRequest(command.Frames[0]);
        // Result polling reuses bytes 3 to 5 of the first frame, so Frames[0] must have at least 6
        // bytes or the copy throws.
        byte[] resultRequest = new byte[] { 0x05, 0x31, 0x03, 0x00, 0x00, 0x00 };
        resultRequest[3] = command.Frames[0][3];
        resultRequest[4] = command.Frames[0][4];
        resultRequest[5] = command.Frames[0][5];
        int remaining = 1800;
        // Polls every 500 ms for at most 1800 attempts, about 15 minutes. Polling continues only
        // while the reply is negative with NRC 0x21 or 0x23, and any other reply ends the loop.
        for (bool pending = true; remaining > 0 && pending; --remaining) {
            System.Threading.Thread.Sleep(500);
            SessionLog.Log(ResourceStringTable.LoadString(-800758004), 1);
            reply = SendRequest(resultRequest);
            if ((reply.Length <= 3) || (reply[1] != 0x7F) || ((reply[3] != 0x21) && (reply[3] != 0x23))) {
                pending = false;
            }
        }
        string result = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757972));
        // A reply of 4 bytes or fewer, or one whose byte 1 is not 0x71, reports the default result
        // text.
        if (reply.Length > 4) {
            if (reply[1] == 0x71) {
                if (command.Keys.Length > 0) {
                    byte status = reply[4];
                    byte mask = 0x00;
                    byte expected = 0x00;
                    commandResponse = EcuHelpers.ToHexString(reply[4]);
                    result = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757858)) + ResourceStringTable.LoadString(-800756651) + EcuHelpers.ToHexString(reply[4]);
                    for (int i = 0; i < command.Keys.Length; ++i) {
                        // Each key is four hex digits (mask, then expected value) followed by the
                        // text to report. The first key whose masked status matches is used, and
                        // the last key is used when none match. For example, status 0x05 with key
                        // "0301On" gives 0x05 & 0x03 = 0x01, so "On" is reported.
                        mask = byte.Parse(command.Keys[i].Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
                        expected = byte.Parse(command.Keys[i].Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
                        if ((status & mask) == expected || i == command.Keys.Length - 1) {
                            result = command.Keys[i].Substring(4);
                            break;
                        }
                    }
                } else if (reply.Length == 5) {
                    result = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757858)) + ResourceStringTable.LoadString(-800756651) + EcuHelpers.ToHexString(reply[4]);
                } else if (reply.Length == 6) {
                    result = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757858)) + ResourceStringTable.LoadString(-800756651) + EcuHelpers.ToHexString(reply[4]) + ResourceStringTable.LoadString(-800756651) + EcuHelpers.ToHexString(reply[5]);
                } else if (reply.Length > 6) {
                    result = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757858)) + ResourceStringTable.LoadString(-800756651) + EcuHelpers.ToHexString(reply[4]) + ResourceStringTable.LoadString(-800756651) + EcuHelpers.ToHexString(reply[5]) + ResourceStringTable.LoadString(-800756651) + EcuHelpers.ToHexString(reply[6]);
                }
            }
            ReportResult(true, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757885)), result);
        } else {
            ReportResult(true, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757885)), result);
        }
    }

    private void RunLumpedFunction(DeviceCommand command) {
        byte[] reply = SendRequest(command.Frames[0]);
        // A reply under 4 bytes fails at once, and no write frame is built.
        if (reply.Length < 4) {
            string emptyReason = string.Empty;
            ReportResult(false, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757775)), emptyReason);
        } else {
            // Builds the write frame in a copy: positions outside the
            // SkipBytes..SkipBytes+MaxLength window (counted from position 3) copy the current
            // value, and inside it the Keys[0] mask bits are cleared and the setting ORed in.
            // Frames[1] keeps the settings, so a repeat run merges the same bits again.
            byte[] frame = (byte[])command.Frames[1].Clone();
            // The loop starts at position 4, so positions 0 to 3 are taken unchanged from
            // Frames[1]. A current reply shorter than the frame fills the missing positions with
            // 0.
            for (int position = 4; position < command.Frames[1].Length; ++position) {
                byte value = 0x00;
                if (reply.Length > position) {
                    value = reply[position];
                }
                // For example, with SkipBytes 1 and MaxLength 1 only position 4 is changed: mask
                // "0F" becomes 0xF0, current 0x37 becomes 0x30, and setting 0x05 gives 0x35.
                if (command.SkipBytes <= position - 3 && command.SkipBytes + command.MaxLength > position - 3) {
                    byte setting = command.Frames[1][position];
                    byte mask = byte.Parse(command.Keys[0].Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
                    mask = (byte)(mask ^ 0xFF);
                    value = (byte)(value & mask);
                    value = (byte)(value | setting);
                }
                frame[position] = value;
            }
            System.Threading.Thread.Sleep(1000);
            reply = SendRequest(frame);
            // An empty or negative reply to the write fails, with the same NRC 0x22 and 0x11
            // reason texts as RunRoutine.
            if (reply.Length == 0 || (reply.Length > 1 && reply[1] == 0x7F)) {
                string reason = string.Empty;
                if (reply.Length > 3 && reply[3] == 0x22) {
                    reason = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757781));
                } else if (reply.Length > 3 && reply[3] == 0x11) {
                    reason = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757786));
                }
                ReportResult(false, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757775)), reason);
            } else {
                System.Threading.Thread.Sleep(1000);
                ReportResult(false, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757885)), string.Empty);
            }
        }
    }

    public override string ReadValue(byte[] request, string format, int offset, int length, string[] keys) {
        byte[] reply = SendRequest(request);
        return DecodePayload(reply, format, offset, length, keys);
    }

    private byte[] Exchange(byte[] request) {
        // Any unread input is discarded first, so ReadResponse starts at this request's reply.
        if (port.BytesToRead > 0) {
            port.ReadExisting();
        }
        System.Collections.Generic.List<byte> received = new System.Collections.Generic.List<byte>();
        // Requests under 2 bytes hold no payload after the length byte and return an empty reply
        // without any port traffic.
        if (request.Length < 2) {
            return new byte[] { };
        }
        System.Collections.Generic.List<byte[]> frames = new System.Collections.Generic.List<byte[]>();
        // Requests of up to 8 bytes go as one frame with the length byte dropped. Longer ones get
        // a first frame of 0x10 plus the length byte and six more bytes, then consecutive frames
        // numbered from 0x21 with up to seven bytes each. For example, 12 bytes give [0x10,
        // r0..r6] and [0x21, r7..r11].
        if (request.Length < 9) {
            frames.Add(new byte[request.Length - 1]);
            for (int i = 0; i < request.Length - 1; ++i) {
                frames[0][i] = request[i + 1];
            }
        } else {
            frames.Add(new byte[8]);
            frames[0][0] = 0x10;
            int source = 0;
            for (int position = 1; position < frames[0].Length && source < request.Length; ++source, ++position) {
                frames[0][position] = request[source];
            }
            byte sequence = 0x21;
            // The sequence number stops below 0x2F, which allows at most 14 consecutive frames.
            // Any bytes beyond them are not sent.
            while (source < request.Length && sequence < 0x2F) {
                frames.Add(new byte[request.Length - source > 7 ? 8 : request.Length - source + 1]);
                int last = frames.Count - 1;
                frames[last][0] = sequence;
                ++sequence;
                for (int target = 1; target < frames[last].Length && source < request.Length; ++source, ++target) {
                    frames[last][target] = request[source];
                }
            }
        }
        string firstReply = null;
        int frameIndex = 0;
        // Multi-frame sends change adapter settings before the first frame and change them again
        // after the reply. These command strings are sent only while SessionLog.StopRequested is
        // false.
        if (frames.Count > 1 && !SessionLog.StopRequested) {
            SendAtCommand(ResourceStringTable.LoadString(-800757977));
            SendAtCommand(ResourceStringTable.LoadString(-800757964));
        }
        WriteCommand(EcuHelpers.ToHexString(frames[0]));
        lastActivityTime = SessionLog.ElapsedMilliseconds();
        if (frames.Count > 1 && !SessionLog.StopRequested) {
            SessionLog.Log(ResourceStringTable.LoadString(-800757923), 0);
            firstReply = ReadResponse();
            // If the answer to the first frame contains any of three error strings, or lacks the
            // expected start, the adapter command is reset and an empty reply is returned.
            // SendRequest then tries once more.
            if (firstReply.Contains(ResourceStringTable.LoadString(-800757919)) ||
                    firstReply.Contains(ResourceStringTable.LoadString(-800757889)) ||
                    firstReply.Contains(ResourceStringTable.LoadString(-800778101)) ||
                    !firstReply.StartsWith(ResourceStringTable.LoadString(-800778109))) {
                SendAtCommand(ResourceStringTable.LoadString(-800758734));
                return new byte[] { };
            }
            for (frameIndex = 1; frameIndex < frames.Count; ++frameIndex) {
                if (frameIndex == frames.Count - 1) {
                    // The command sent before the last consecutive frame is the same one Connect
                    // sends when StopRequested is false. Only the frames before the last are
                    // followed by a ReadResponse here, and the last frame's reply is read below.
                    SendAtCommand(ResourceStringTable.LoadString(-800758734));
                }
                WriteCommand(EcuHelpers.ToHexString(frames[frameIndex]));
                lastActivityTime = SessionLog.ElapsedMilliseconds();
                if (frameIndex < frames.Count - 1) {
                    ReadResponse();
                }
            }
        }
        string response = ReadResponse();
        if (frames.Count > 1 && !SessionLog.StopRequested) {
            SendAtCommand(ResourceStringTable.LoadString(-800778084));
        }
        // A reply containing any of the three error strings gives an empty array, which makes
        // SendRequest retry once.
        if (response.Contains(ResourceStringTable.LoadString(-800757919)) || response.Contains(ResourceStringTable.LoadString(-800757889)) || response.Contains(ResourceStringTable.LoadString(-800778101))) {
            return new byte[] { };
        }
        // Leading lines that begin with either of two status strings are dropped one at a time;
        // each loop cuts through the first CR, LF or '>'.
        while (response.StartsWith(ResourceStringTable.LoadString(-800778071)) || response.StartsWith(ResourceStringTable.LoadString(-800778074))) {
            int end = 0;
            for (; end < response.Length && (response[end] != '\r' && response[end] != '\n' && response[end] != '>'); ++end) {
            }
            response = response.Substring(end + 1);
        }
        int lineEnd = 0;
        for (; lineEnd < response.Length && (response[lineEnd] != '\r' && response[lineEnd] != '\n' && response[lineEnd] != '>'); ++lineEnd) {
        }
        string line = response.Substring(0, lineEnd);
        response = response.Substring(lineEnd + 1);
        byte totalLength = 0;
        // A first line of exactly three characters starting with '0' holds a total length in its
        // last two hex digits. The following "n:" lines then supply the data bytes after their
        // two-character prefix, and a bad header leaves the total at 0.
        if ((line.Length == 3) && (line[0] == '0')) {
            try {
                totalLength = EcuHelpers.FromHexString(line.Substring(1))[0];
            } catch (System.Exception) { }
            received.Add(totalLength);
            while (response.Length > 2 && response[1] == ':') {
                lineEnd = 0;
                for (; lineEnd < response.Length && (response[lineEnd] != '\r' && response[lineEnd] != '\n' && response[lineEnd] != '>'); ++lineEnd) {
                }
                if (lineEnd > 2) {
                    line = response.Substring(2, lineEnd - 2);
                    byte[] lineBytes = EcuHelpers.FromHexString(line);
                    for (int i = 0; i < lineBytes.Length; i++) {
                        received.Add(lineBytes[i]);
                    }
                }
                response = response.Substring(lineEnd + 1);
            }
        } else {
            // A single data line gives its own byte count as the length byte, so a line of three
            // bytes becomes [3, b0, b1, b2].
            byte[] lineBytes = EcuHelpers.FromHexString(line);
            received.Add((byte)lineBytes.Length);
            for (int i = 0; i < lineBytes.Length; i++) {
                received.Add(lineBytes[i]);
            }
        }
        SessionLog.Log(ResourceStringTable.LoadString(-800778061) + EcuHelpers.ToHexString(received.ToArray()), 0);
        byte[] result = new byte[0];
        // The result is the length byte plus that many data bytes. When the declared length is 0,
        // or not fewer than the bytes received, the result is empty, so a multi-line reply missing
        // bytes is discarded and extra bytes are cut off.
        if ((received.Count > 0) && (received[0] > 0) && (received[0] < received.Count)) {
            result = new byte[received[0] + 1];
            for (int i = 0; i <= received[0]; i++) {
                result[i] = received[i];
            }
        }
        return result;
    }

    /// <summary>
    /// Each call takes the port with TakePort and clears isBusy on every path out. An empty first
    /// exchange is retried once, and the second result is returned even if it is also empty.
    /// </summary>
    private byte[] SendRequest(byte[] request) {
        byte[] reply = null;
        try {
            TakePort();
            // lastActivityTime holds the time of the last bus activity; KeepAliveLoop waits
            // keepAliveInterval after it before pinging.
            lastActivityTime = SessionLog.ElapsedMilliseconds();
            byte[] firstTry = Exchange(request);
            if (firstTry.Length != 0) {
                reply = firstTry;
            } else {
                reply = Exchange(request);
            }
            lastActivityTime = SessionLog.ElapsedMilliseconds();
            isBusy = false;
            return reply;
        } catch (System.Exception error) {
            if (!isClosed) {
                SessionLog.Log(error.Message + ResourceStringTable.LoadString(-800778020), 1);
                isBusy = false;
                SessionLog.Log(ResourceStringTable.LoadString(-800778026), 1);
                CloseDevice(true);
            }
            isBusy = false;
            return new byte[] { };
        }
    }

    public string DecodePayload(byte[] reply, string format, int offset, int length, string[] keys) {
        string result = string.Empty;
        // Data starts three bytes in, after the length byte, the response service byte and the
        // byte that follows it. For example, { 0x04, 0x5A, 0x95, 0xA0, 0x44 } with offset 0 and
        // length 2 decodes { 0xA0, 0x44 }.
        offset += 3;
        if (reply.Length <= offset) {
            return result;
        }
        // A negative reply decodes to an empty string unless the format equals one particular
        // string.
        if (reply[1] == 0x7F && format != ResourceStringTable.LoadString(-800756627)) {
            return result;
        }
        int count = reply.Length - offset;
        // length caps the slice, and a reply shorter than offset + length gives fewer bytes
        // instead of failing.
        if (length < count) {
            count = length;
        }
        byte[] data = new byte[count];
        for (int i = 0; i < data.Length; i++) {
            data[i] = reply[i + offset];
        }
        result = DecodeValue(data, format, keys);
        return result;
    }

    private void WriteCommand(string command) {
        SessionLog.Log(ResourceStringTable.LoadString(-800777992) + command, 0);
        // The command is written one character per Write call and then terminated with
        // port.NewLine, which Connect sets before Open.
        for (int i = 0; i < command.Length; i++) {
            port.Write(command.Substring(i, 1));
        }
        port.Write(port.NewLine);
    }

    private void SendAtCommand(string command) {
        WriteCommand(command);
        string response = ReadResponse();
        // A reply without the expected text is logged. Only on interface 3 is the command sent
        // once more, and that second reply is not checked.
        if (!response.Contains(ResourceStringTable.LoadString(-800777995))) {
            SessionLog.Log(ResourceStringTable.LoadString(-800778226) + command + ResourceStringTable.LoadString(-800778234), 0);
            if (AppSettings.InterfaceNumber() == 3) {
                WriteCommand(command);
                response = ReadResponse();
            }
        }
        lastActivityTime = SessionLog.ElapsedMilliseconds();
    }

    private string ReadResponse() {
        string response = string.Empty;
        // Blocks until the reply ends with the terminator string. Each ReadByte waits up to
        // ReadTimeout, and a timeout exception leaves this method and ends the current exchange.
        while (!response.EndsWith(ResourceStringTable.LoadString(-800778218))) {
            response += ((char)(port.ReadByte()));
        }
        SessionLog.Log(ResourceStringTable.LoadString(-800778194) + response, 0);
        return response;
    }

    /// <summary>
    /// Polls enabled send commands every PollPeriod until isClosed turns true. Identical request
    /// frames within one cycle are sent once and served from the cache.
    /// </summary>
    private void AcquisitionLoop() {
        SessionLog.Log(ResourceStringTable.LoadString(-800778177), 1);
        SessionLog.LastPollTime = 0;
        SortedList<string, byte[]> cache = new SortedList<string, byte[]>();
        // In simulation a missing or closed port does not stop the loop; a real session stops as
        // soon as the port is gone.
        while (!isClosed) {
            System.Threading.Thread.Sleep(50);
            if (port == null || !port.IsOpen) {
                if (!SessionLog.SimulationMode) {
                    SessionLog.Log(ResourceStringTable.LoadString(-800778176), 1);
                    return;
                }
            }
            // A cycle starts only after PollPeriod has passed since LastPollTime and no exchange
            // holds isBusy.
            if (SessionLog.ElapsedMilliseconds() > SessionLog.LastPollTime + SessionLog.PollPeriod && !isBusy) {
                SessionLog.LastPollTime = SessionLog.ElapsedMilliseconds();
                if (!SessionLog.SendPollCommands) {
                    System.Threading.Thread.Sleep(100);
                } else {
                    for (int i = 0; i < sendQueue.Count; ++i) {
                        DeviceCommand command = sendQueue[i];
                        if (command.Enabled) {
                            if (SessionLog.SimulationMode) {
                                byte[][] replies = new byte[9][];
                                replies[0] = new byte[5] { 4, 0x61, 0x48, 1, 14 };
                                replies[1] = new byte[14] { 0x0D, 0x5A, 0x91, 0x35, 0x35, 0x31, 0x38, 0x38, 0x32, 0x31, 0x34, 0x20, 0x20, 0x20 };
                                replies[2] = new byte[14] { 0x0D, 0x5A, 0x92, 0x30, 0x32, 0x38, 0x31, 0x30, 0x31, 0x31, 0x34, 0x32, 0x31, 0x20 };
                                replies[3] = new byte[4] { 0x03, 0x5A, 0x93, 0x00 };
                                replies[4] = new byte[14] { 0x0D, 0x5A, 0x94, 0x31, 0x30, 0x33, 0x37, 0x33, 0x36, 0x37, 0x37, 0x39, 0x30, 0x20 };
                                replies[5] = new byte[5] { 0x04, 0x5A, 0x95, 0xA0, 0x44 };
                                replies[6] = new byte[7] { 0x06, 0x5A, 0x99, 0x20, 0x03, 0x07, 0x13 };
                                replies[7] = new byte[4] { 0x03, 0x61, 0x32, 0x76 };
                                replies[8] = new byte[12] { 0x06, 0x5A, 0x05, 0x09, 0x11, 0x1F, 0x25, 0x09, 0x11, 0x1F, 0x21, 0x15 };

                                // Every enabled simulated command first gets a random value from 0
                                // to 99. Only commands matching one of the four tests below are
                                // overwritten with a decoded canned reply.
                                command.SetResult(random.Next(0, 100).ToString());
                                if (command.Protocol == ResourceStringTable.LoadString(-800778156)) {
                                    command.SetResult(DecodePayload(replies[0], command.Options, command.SkipBytes, command.MaxLength, command.Keys));
                                } else if (command.Options.StartsWith(ResourceStringTable.LoadString(-800756291))) {
                                    command.SetResult(DecodePayload(replies[0], command.Options, command.SkipBytes, command.MaxLength, command.Keys));
                                } else if (command.Options.StartsWith(ResourceStringTable.LoadString(-800756280))) {
                                    command.SetResult(DecodePayload(replies[6], command.Options, command.SkipBytes, command.MaxLength, command.Keys));
                                } else if (command.Title == ResourceStringTable.LoadString(-800778132)) {
                                    command.SetResult(DecodePayload(replies[7], command.Options, command.SkipBytes, command.MaxLength, command.Keys));
                                }
                                System.Threading.Thread.Sleep(50);
                            } else {
                                // The cache key is the hex text of Frames[0], so several values
                                // read from one request cost one exchange per cycle.
                                if (cache.ContainsKey(EcuHelpers.ToHexString(command.Frames[0]))) {
                                    byte[] cached = cache[EcuHelpers.ToHexString(command.Frames[0])];
                                    command.SetResult(DecodePayload(cached, command.Options, command.SkipBytes, command.MaxLength, command.Keys));
                                } else {
                                    byte[] reply = SendRequest(command.Frames[0]);
                                    command.SetResult(DecodePayload(reply, command.Options, command.SkipBytes, command.MaxLength, command.Keys));
                                    cache.Add(EcuHelpers.ToHexString(command.Frames[0]), reply);
                                }
                                // Disconnect or a port failure can set isClosed during the
                                // exchange, and the loop then stops in the middle of the cycle.
                                if (isClosed)
                                {
                                    SessionLog.Log(ResourceStringTable.LoadString(-800778122), 1);
                                    return;
                                }
                            }
                        }
                    }
                    if (SessionLog.AdaptivePolling && SessionLog.Samples.Count > 0) {
                        SessionLog.CurrentSample().AddSample(SessionLog.ElapsedMilliseconds());
                    }
                    isUpdated = true;
                    // duration is how long this cycle took. Without adaptive polling
                    // MaxPollDuration ends equal to duration and becomes PollPeriod, so a 340 ms
                    // cycle gives a 340 ms period. With adaptive polling MaxPollDuration only
                    // grows.
                    int duration = SessionLog.ElapsedMilliseconds() - SessionLog.LastPollTime;
                    if (duration > SessionLog.MaxPollDuration) {
                        SessionLog.MaxPollDuration = duration;
                    }
                    if (!SessionLog.AdaptivePolling) {
                        if (duration < SessionLog.MaxPollDuration) {
                            SessionLog.MaxPollDuration = duration;
                        }
                        SessionLog.PollPeriod = SessionLog.MaxPollDuration;
                    }
                    // Clearing the cache makes the next cycle read fresh values.
                    cache.Clear();
                }
            }
        }
        SessionLog.Log(ResourceStringTable.LoadString(-800777830), 1);
    }

   
    private void KeepAliveLoop() {
        SessionLog.Log(ResourceStringTable.LoadString(-800777813), 1);
        // Every 10 ms it checks for silence. Once keepAliveInterval has passed since
        // lastActivityTime and the port is free, it sends a tester-present request.
        while (!isClosed) {
            System.Threading.Thread.Sleep(10);
            if (port == null || !port.IsOpen) {
                SessionLog.Log(ResourceStringTable.LoadString(-800777796), 1);
                return;
            }
            if (SessionLog.ElapsedMilliseconds() > lastActivityTime + keepAliveInterval && !isBusy) {
                byte[] reply = SendRequest(keepAliveRequest);
                // A valid answer has byte 1 equal to 126 (0x7E). A failed ping increments
                // failureCount, and the device is closed only when the reply is empty and at least
                // one earlier failure was counted since the last valid answer.
                if (reply.Length < 2 || reply[1] != 126) {
                    SessionLog.Log(ResourceStringTable.LoadString(-800777792), 1);
                    failureCount++;
                    if (reply.Length==0 && failureCount>1) {
                        SessionLog.Log(ResourceStringTable.LoadString(-800777751), 1);
                        CloseDevice(true);
                    }
                } else {
                    // One valid answer resets the failure count.
                    failureCount = 0;
                }
            }
        }
        SessionLog.Log(ResourceStringTable.LoadString(-800777733), 1);
    }

}
