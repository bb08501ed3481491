/*
 * Runs a diagnostic session with one control unit through a serial adapter that takes text
 * commands and hex-encoded frames, or imitates one from canned replies when
 * SessionLog.SimulationMode is set. Connect prepares the adapter, opens the session and fills each
 * info command once. On a full connect it then starts a poll thread for the enabled parameter
 * commands and a keep-alive thread that sends a short request after idle time. Every request to
 * the unit goes through Exchange, which calls Transmit to split it into 8-byte address-prefixed
 * frames, write them as hex lines and rebuild the length-prefixed reply. Disconnect sets isClosed,
 * the flag both background loops test, and then closes the port.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;

/// <summary>
/// port, address, the two command lists, the connection flags, isBusy and lastActivityTime come
/// from the base class and are read and written from the caller's thread, PollLoop and
/// KeepAliveLoop alike.
/// </summary>
public sealed class SerialLink : SerialDevice4
{
    /// <summary>
    /// Appended to one adapter setup command in Connect and not changed afterwards.
    /// </summary>
    private string headerSuffix;

    /// <summary>
    /// Idle time in milliseconds: KeepAliveLoop sends keepAliveRequest once more than this has
    /// passed since lastActivityTime and no exchange is running.
    /// </summary>
    private int keepAliveInterval;

    /// <summary>
    /// As in every request here, the leading byte counts the bytes after it, and Transmit copies
    /// the array unchanged into the frame after the address. A reply counts as good when its byte 1
    /// is 126.
    /// </summary>
    private byte[] keepAliveRequest;

    /// <summary>
    /// Sent once per connect after the adapter setup. The reply must be at least 3 bytes long with
    /// 80 and 129 in bytes 1 and 2, or the connect fails.
    /// </summary>
    private byte[] startSessionRequest;

    /// <summary>
    /// Used in place of the fault reply in simulation: byte 2 announces 3 records of 3 bytes each
    /// from index 3. ClearFaults in simulation swaps it for a reply with count 0, so later
    /// simulated reads return an empty list.
    /// </summary>
    private byte[] faultCodeResponse;

    /// <summary>
    /// ReadRecords sends this outside simulation and parses the reply as a count byte followed by
    /// 3-byte records.
    /// </summary>
    private byte[] readFaultCodesRequest;

    /// <summary>
    /// ClearFaults sends this. A reply with 84 in byte 1 is taken as accepted, and anything else is
    /// only logged.
    /// </summary>
    private byte[] clearFaultCodesRequest;

    /// <summary>
    /// Written after each multi-frame request in Transmit, after the flow-control line on interface
    /// 4, and once during Connect before the session request.
    /// </summary>
    private string normalModeCommand;

    /// <summary>
    /// Sent only on interface 4, just before the flow-control line that asks for the rest of a
    /// multi-frame reply.
    /// </summary>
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
        // Placed in byte 0 of every frame Transmit builds and in front of the extra lines it
        // writes.
        this.address = address;
        // paramCommands become sendQueue, which PollLoop walks each cycle. infoCommands become
        // receiveQueue, which Connect reads once.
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
            // Only a full connect waits, in five 100 ms steps, each giving Escape on the dialog a
            // chance to cancel. The cancel text thrown here is the one the outer catch compares
            // against.
            if (!probeOnly)
            {
                for (int attempt = 0; attempt < 5; attempt++)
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
                // Paired with receiveQueue by index, so the loop below needs receiveQueue to hold
                // at most eight commands. Each reply starts with its length byte like a real one,
                // so DecodePayload treats both alike.
                byte[][] simulatedResponses = new byte[8][]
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
                // The simulated connect pauses 2 s, then decodes each canned reply into its
                // command.
                Thread.Sleep(2000);
                SessionLog.Log(ResourceStringTable.LoadString(-800759548), 1);
                for (int i = 0; i < receiveQueue.Count; i++)
                {
                    DeviceCommand command = receiveQueue[i];
                    string text = DecodePayload(simulatedResponses[i], command.Options, command.SkipBytes, command.MaxLength, command.Keys);
                    command.SetResult(text);
                    if (command.ResultCode == 1770)
                    {
                        ecuCode = text;
                    }
                }
                // Simulation does not look at probeOnly. It always clears isClosed so PollLoop's
                // while condition holds, starts the poll thread but no keep-alive thread, and
                // calls OnConnected.
                isClosed = false;
                isConnected = true;
                // PollLoop keeps running here without a port, because its port check returns only
                // outside simulation.
                Thread simulationThread = new Thread(PollLoop);
                simulationThread.Priority = ThreadPriority.Highest;
                simulationThread.Start();
                OnConnected();
                // The simulated connect ends here as a success, with the poll thread running.
                return;
            }
            // Any failure from opening the port to checking the session reply lands in the catch
            // below. That catch keeps the original message in failureReason and rethrows one fixed
            // message, which the outer catch recognises when it passes false to CloseDevice.
            try
            {
                port = new SerialPort(AppSettings.DeviceName(), AppSettings.BaudRate(), Parity.None, 8, StopBits.One);
                port.WriteBufferSize = 2;
                port.ReceivedBytesThreshold = 1000;
                port.Handshake = Handshake.None;
                // port.WriteLine appends this string to every line that WriteLine sends, and the
                // second interface-4 read loop stops when it arrives.
                port.NewLine = ResourceStringTable.LoadString(-800773887);
                port.Open();
                SessionLog.Log(ResourceStringTable.LoadString(-800758841), 1);
                SessionLog.Log(ResourceStringTable.LoadString(-800664047), 1);
                // The first reply gets 5 s, and later steps use 100, 80 and then 1000 ms. When a
                // timeout passes with no byte, ReadByte throws a TimeoutException, which ends the
                // connect through the catch below.
                port.ReadTimeout = 5000;
                // Disconnect sends this same command again on interface 4. ReadResponse reads its
                // reply up to the prompt string, and that reply must hold the marker checked next.
                WriteLine(ResourceStringTable.LoadString(-800759040));
                SessionLog.Log(ResourceStringTable.LoadString(-800664013), 1);
                string banner = ReadResponse();
                if (!banner.Contains(ResourceStringTable.LoadString(-800783244)))
                {
                    SessionLog.Log(ResourceStringTable.LoadString(-800663969), 1);
                    throw new Exception(ResourceStringTable.LoadString(-800663969));
                }
                // Interface 4 performs an extra exchange, then switches the line to 250000
                // baud. Each read loop stops at a marker or after 20 characters, so a reply with
                // no marker cannot grow the string without limit.
                if (AppSettings.InterfaceNumber() == 4)
                {
                    // If no byte arrives within 100 ms, ReadByte throws and the connect ends
                    // through the catch below rather than by the length limit.
                    port.ReadTimeout = 100;
                    WriteLine(ResourceStringTable.LoadString(-800663937));
                    string reply = ((char)port.ReadByte()).ToString();
                    while (!reply.Contains(ResourceStringTable.LoadString(-800663667)) && !reply.Contains(ResourceStringTable.LoadString(-800778101)) && reply.Length < 20)
                    {
                        reply += (char)port.ReadByte();
                    }
                    // The line speed is changed on the open port, so the next reads already use
                    // the new rate with an 80 ms timeout.
                    port.BaudRate = 250000;
                    port.ReadTimeout = 80;
                    reply = ((char)port.ReadByte()).ToString();
                    while (!reply.Contains(ResourceStringTable.LoadString(-800773887)) && reply.Length < 20)
                    {
                        reply += (char)port.ReadByte();
                    }
                    // An empty command sends only the newline and then waits for the prompt.
                    SendCommand(string.Empty);
                }
                // From here each SendCommand waits for the prompt with a 1 s timeout. A reply
                // lacking the expected marker is only logged, so these steps can end the connect
                // only by timing out.
                port.ReadTimeout = 1000;
                SendCommand(ResourceStringTable.LoadString(-800758611));
                SendCommand(ResourceStringTable.LoadString(-800758600));
                SendCommand(ResourceStringTable.LoadString(-800758605));
                SendCommand(ResourceStringTable.LoadString(-800777930));
                SendCommand(ResourceStringTable.LoadString(-800758570));
                SendCommand(ResourceStringTable.LoadString(-800757977));
                SendCommand(ResourceStringTable.LoadString(-800777891));
                // headerSuffix, the variant given to the constructor, is appended to this command.
                SendCommand(ResourceStringTable.LoadString(-800777878) + headerSuffix);
                SendCommand(ResourceStringTable.LoadString(-800777881));
                SendCommand(ResourceStringTable.LoadString(-800758743));
                // Interface 5 replaces both mode commands. Transmit later sends whatever these
                // fields hold, so they have to be assigned before the first exchange.
                if (AppSettings.InterfaceNumber() == 5)
                {
                    normalModeCommand = ResourceStringTable.LoadString(-800663673);
                    flowControlModeCommand = ResourceStringTable.LoadString(-800663660);
                }
                // normalModeCommand must hold its final value by now, because Transmit writes the
                // same field after every multi-frame request.
                SendCommand(normalModeCommand);
                SendCommand(ResourceStringTable.LoadString(-800773850));
                // This is the first request sent through Exchange, so it gets one retry after 100
                // ms if the reply is empty.
                byte[] sessionReply = Exchange(startSessionRequest);
                // The length test comes first, so bytes 1 and 2 are read only when present. A
                // reply such as {2,80,129} passes.
                if (sessionReply.Length < 3 || sessionReply[1] != 80 || sessionReply[2] != 129)
                {
                    throw new Exception(ResourceStringTable.LoadString(-800758692));
                }
            }
            catch (Exception ex)
            {
                // The inner message is logged and kept, while callers see only the fixed text
                // thrown next.
                SessionLog.Log(ex.Message, 1);
                failureReason = ex.Message;
                throw new Exception(ResourceStringTable.LoadString(-800758671));
            }
            SessionLog.Log(ResourceStringTable.LoadString(-800758391), 1);
            // A second cancel check, made after the adapter and session are set up.
            if (dialog != null && dialog.IsEscapePressed())
            {
                throw new Exception(ResourceStringTable.LoadString(-800759542));
            }
            // isClosed false is the run condition both loops check, so it is cleared before
            // they start.
            if (!probeOnly)
            {
                // Only a full connect starts the threads. A probe reads the info commands on this
                // thread and then closes.
                Thread keepAliveThread = new Thread(KeepAliveLoop);
                keepAliveThread.Priority = ThreadPriority.Highest;
                isClosed = false;
                keepAliveThread.Start();
                Thread pollThread = new Thread(PollLoop);
                pollThread.Priority = ThreadPriority.Highest;
                pollThread.Start();
            }
            // Keyed by the hex text of a request. Any info command whose first frame matches one
            // of the two requests fetched up front reuses that reply. Each new reply is added too,
            // so each distinct first frame is exchanged at most once in this pass.
            SortedList<string, byte[]> cachedReplies = new SortedList<string, byte[]>();
            cachedReplies.Add(EcuHelpers.ToHexString(new byte[]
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
            cachedReplies.Add(EcuHelpers.ToHexString(new byte[]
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
            // Only Frames[0] of an info command is sent here.
            for (int j = 0; j < receiveQueue.Count; j++)
            {
                DeviceCommand command = receiveQueue[j];
                if (cachedReplies.ContainsKey(EcuHelpers.ToHexString(command.Frames[0])))
                {
                    byte[] cached = cachedReplies[EcuHelpers.ToHexString(command.Frames[0])];
                    command.SetResult(DecodePayload(cached, command.Options, command.SkipBytes, command.MaxLength, command.Keys));
                }
                else
                {
                    byte[] response = Exchange(command.Frames[0]);
                    command.SetResult(DecodePayload(response, command.Options, command.SkipBytes, command.MaxLength, command.Keys));
                    cachedReplies.Add(EcuHelpers.ToHexString(command.Frames[0]), response);
                }
                // An item with result code 1770 supplies ecuCode.
                if (command.ResultCode == 1770)
                {
                    ecuCode = command.GetResult();
                    SessionLog.Log(ResourceStringTable.LoadString(-800758380) + command.GetResult(), 2);
                }
            }
            // On a probe, the current command is sent, and its raw reply is stored in
            // commandResponse.
            if (probeOnly && currentCommand != null)
            {
                byte[] response = Exchange(currentCommand.Frames[0]);
                commandResponse = EcuHelpers.ToHexString(response);
            }
            if (probeOnly)
            {
                // isConnected stays unset on a probe, and OnConnected is not called.
                CloseDevice(false);
                return;
            }
            // Reached only by a full connect that got through every step above.
            isConnected = true;
            OnConnected();
        }
        catch (Exception ex)
        {
            // On cancel, failureReason gets its own text. The CloseDevice argument is false only
            // for the rewrapped setup failure.
            if (ex.Message == ResourceStringTable.LoadString(-800759542))
            {
                failureReason = ResourceStringTable.LoadString(-800758343);
            }
            SessionLog.Log(ex.Message, 2);
            SessionLog.Log(ResourceStringTable.LoadString(-800758321), 1);
            CloseDevice(ex.Message != ResourceStringTable.LoadString(-800758671));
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
        // Logged before the simulation check, so a non-forced call in simulation still logs but
        // leaves the flags as they were.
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
                try
                {
                    // The short timeout keeps a silent adapter from holding up the close. Any
                    // exception from this command is swallowed, so the port is still closed.
                    port.ReadTimeout = 100;
                    // Interface 4 gets the same command Connect sent first, and other interfaces
                    // get a different one.
                    if (AppSettings.InterfaceNumber() == 4)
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
                    // Close runs in its own try, so a failure there is logged and OnDisconnected
                    // still runs.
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
        // Runs whenever the call got past the simulation check, also when the port was never
        // opened or was already closed.
        OnDisconnected(force);
    }

    /// <summary>
    /// Reads the fault list. In the reply, byte 2 is the record count and each record is 3 bytes
    /// from index 3: two code bytes and a status byte. Returns null when the reply is shorter than
    /// 3 bytes, which includes the empty array of a failed exchange, and an empty list when the
    /// count is 0.
    /// </summary>
    public override List<PageRecord> ReadRecords()
    {
        List<PageRecord> records = new List<PageRecord>();
        byte[] response = (!SessionLog.SimulationMode) ? Exchange(readFaultCodesRequest) : faultCodeResponse;
        if (response.Length < 3)
        {
            SessionLog.Log(ResourceStringTable.LoadString(-800758411), 1);
            return null;
        }
        // The count is a byte, so at most 255 records are read.
        byte count = response[2];
        int i = 0;
        int offset = 3;
        // offset < Length - 2 keeps offset + 2 inside the array, so a reply holding fewer records
        // than its count stops early. With the canned reply (length 13, count 3) records start at
        // 3, 6 and 9.
        while (i < count && offset < response.Length - 2)
        {
            PageRecord record = new PageRecord();
            // Label is the two code bytes as hex with the separator string removed.
            record.Label = EcuHelpers.ToHexString(new byte[]
            {
                response[offset],
                response[offset + 1]
            }).Replace(ResourceStringTable.LoadString(-800756651), string.Empty);
            record.Kind = response[offset + 2];
            record.Remark = GetFaultStateText(record.Kind);
            record.Code = GetFaultTypeText(record.Kind);
            record.Comment = GetWarningLampText(record.Kind);
            string text = string.Empty;
            // The top two bits of the first code byte choose one of four prefix texts, and Note is
            // that prefix plus the code with those bits cleared. For example, code bytes 0xC1 0x23
            // give the fourth prefix followed by the hex of 0x01 0x23.
            if ((response[offset] & 192) == 0)
            {
                text = ResourceStringTable.LoadString(-800758111);
            }
            else
            {
                if ((response[offset] & 192) == 64)
                {
                    text = ResourceStringTable.LoadString(-800758087);
                }
                else
                {
                    if ((response[offset] & 192) == 128)
                    {
                        text = ResourceStringTable.LoadString(-800758095);
                    }
                    else
                    {
                        if ((response[offset] & 192) == 192)
                        {
                            text = ResourceStringTable.LoadString(-800758071);
                        }
                    }
                }
            }
            record.Note = text + EcuHelpers.ToHexString(new byte[]
            {
                (byte)(response[offset] & 63),
                response[offset + 1]
            }).Replace(ResourceStringTable.LoadString(-800756651), string.Empty);
            // Tag collects three texts from the status byte, each followed by the separator: the
            // highest set bit among bits 3 to 0 (none if all are clear), the two-bit field in bits
            // 5 and 6, and bit 7. For status 0x2A these are the bit-3 text, the field-value-32
            // text and the bit-7-clear text. The bit groups match the three helpers, but the
            // catalog keys differ.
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
            // Bit 7 adds a text in both cases, so Tag is never empty.
            if ((record.Kind & 128) == 0)
            {
                record.Tag = record.Tag + ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800758057)) + ResourceStringTable.LoadString(-800756651);
            }
            else
            {
                record.Tag = record.Tag + ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800758046)) + ResourceStringTable.LoadString(-800756651);
            }
            records.Add(record);
            offset += 3;
            i++;
        }
        return records;
    }

    /// <summary>
    /// Returns the text for the highest set bit among the low four, tested in the order 8, 4, 2, 1.
    /// Status 0x05 gives the text for 4, and a status with none of these bits gives an empty
    /// string.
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

    /// <summary>
    /// Bits 5 and 6 are read as one value of 0, 32, 64 or 96, and each value has its own text, so
    /// every status gets one. Status 0x40 gives the third text.
    /// </summary>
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

    /// <summary>
    /// Only bit 7 is read, and when it is clear the result is empty.
    /// </summary>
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
    /// Returns nothing. Outside simulation, a rejected or short reply is only logged and the caller
    /// is not told.
    /// </summary>
    public override void ClearFaults()
    {
        if (SessionLog.SimulationMode)
        {
            // The replacement has 0 in byte 2, so ReadRecords in simulation now returns an empty
            // list.
            faultCodeResponse = new byte[]
            {
                2,
                88,
                0,
                90
            };
            return;
        }
        byte[] response = Exchange(clearFaultCodesRequest);
        if (response.Length < 3 || response[1] != 84)
        {
            SessionLog.Log(ResourceStringTable.LoadString(-800758192), 1);
        }
    }

    /// <summary>
    /// Chooses a handler by substrings of command.Options, tested in a fixed order, so a command
    /// whose options contain several markers takes the first handler that matches. Without any
    /// marker it goes to SendSequence.
    /// </summary>
    protected override void Send(DeviceCommand command)
    {
        if (SessionLog.SimulationMode)
        {
            // In simulation no frame is sent. After 3 s, routine commands report true with a
            // result text, and every other command reports false with an empty one.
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
    /// Sends each frame of the command in turn with a pause between them, and counts the replies
    /// that are longer than one byte and do not hold 127 in byte 1.
    /// </summary>
    private void SendSequence(DeviceCommand command)
    {
        byte[] response = Exchange(command.Frames[0]);
        // The default pause is 2000 ms. The first matching option lowers it to 500 or 1000, and
        // only the 2000 default triggers the longer waits below.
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
        bool emptyAccepted = command.Options.Contains(ResourceStringTable.LoadString(-800757795));
        int answered = 0;
        // The first reply ends the command when it holds 127 in byte 1, or when it is empty and
        // the option allowing empty replies is absent.
        if ((!emptyAccepted && response.Length == 0) || (response.Length > 1 && response[1] == 127))
        {
            string reason = string.Empty;
            // The reason text depends on byte 3: 34 picks one text and 17 another, while any other
            // value, or a reply of 3 bytes or fewer, leaves it empty. For {3,127,46,34} the first
            // text is used.
            if (response.Length <= 3 || response[3] != 34)
            {
                if (response.Length > 3 && response[3] == 17)
                {
                    reason = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757786));
                }
            }
            else
            {
                reason = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757781));
            }
            this.ReportResult(false, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757775)), reason);
            return;
        }
        // With three or more frames, each later frame waits the plain pause.
        if (command.Frames.Length > 2)
        {
            if (response.Length > 1 && response[1] != 127)
            {
                answered++;
            }
            for (int i = 1; i < command.Frames.Length; i++)
            {
                Thread.Sleep(delay);
                response = Exchange(command.Frames[i]);
                if (response.Length > 1 && response[1] != 127)
                {
                    answered++;
                }
            }
        }
        else
        {
            // With exactly two frames and the 2000 ms default, the second frame waits 2000 + 6000
            // = 8000 ms.
            if (command.Frames.Length == 2)
            {
                if (response.Length > 1 && response[1] != 127)
                {
                    answered++;
                }
                for (int j = 1; j < command.Frames.Length; j++)
                {
                    Thread.Sleep(delay);
                    if (delay > 1000)
                    {
                        Thread.Sleep(3 * delay);
                    }
                    response = Exchange(command.Frames[j]);
                    if (response.Length > 1 && response[1] != 127)
                    {
                        answered++;
                    }
                }
            }
            else
            {
                // With one frame, the wait runs after its reply. With the default it is 2000 +
                // 8000 = 10000 ms.
                if (response.Length > 1 && response[1] != 127)
                {
                    answered++;
                }
                Thread.Sleep(delay);
                if (delay > 1000)
                {
                    Thread.Sleep(4 * delay);
                }
            }
        }
        // One counted reply is enough for the second text, and none at all gives the first. Both
        // are reported with false.
        if (answered == 0)
        {
            this.ReportResult(false, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757775)), string.Empty);
            return;
        }
        this.ReportResult(false, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757885)), string.Empty);
    }

    /// <summary>
    /// Sends Frames[0], then polls the routine's state with a request built from byte 2 of that
    /// frame. It polls every 500 ms while the reply holds 127, 51 and then 33 or 35 in bytes 1 to
    /// 3. Any other reply, including an empty one, stops the wait, which otherwise ends after 1800
    /// polls, at least 900 s. Frames[0] needs at least 3 bytes.
    /// </summary>
    private void RunRoutine(DeviceCommand command)
    {
        byte[] response = Exchange(command.Frames[0]);
        byte[] statusRequest = new byte[]
        {
            2,
            51,
            command.Frames[0][2]
        };
        int remaining = 1800;
        bool pending = true;
        while (remaining > 0 && pending)
        {
            Thread.Sleep(500);
            SessionLog.Log(ResourceStringTable.LoadString(-800758004), 1);
            response = Exchange(statusRequest);
            if (response.Length <= 3 || response[1] != 127 || response[2] != 51 || (response[3] != 33 && response[3] != 35))
            {
                pending = false;
            }
            remaining--;
        }
        // This default text stays when the last reply is 3 bytes or fewer or byte 1 is not 115.
        string result = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757972));
        if (response.Length > 3)
        {
            if (response[1] == 115)
            {
                // Each key holds two hex bytes, a mask and an expected value, followed by a text
                // from index 4. The first key with (value & mask) == expected wins, and the last
                // key is used when none match. With keys "0F05A" and "0F01B", value 0x05 gives "A"
                // and value 0x07 matches neither, so it gives "B".
                if (command.Keys.Length > 0)
                {
                    byte value = response[3];
                    byte mask = 0;
                    byte expected = 0;
                    // commandResponse is set only on this path.
                    commandResponse = EcuHelpers.ToHexString(response[3]);
                    result = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757858)) + ResourceStringTable.LoadString(-800756651) + EcuHelpers.ToHexString(response[3]);
                    for (int i = 0; i < command.Keys.Length; i++)
                    {
                        mask = byte.Parse(command.Keys[i].Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
                        expected = byte.Parse(command.Keys[i].Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
                        if ((value & mask) == expected || i == command.Keys.Length - 1)
                        {
                            result = command.Keys[i].Substring(4);
                            break;
                        }
                    }
                }
                else
                {
                    // Without keys, up to three bytes from index 3 are shown in hex after the
                    // prefix text.
                    if (response.Length == 4)
                    {
                        result = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757858)) + ResourceStringTable.LoadString(-800756651) + EcuHelpers.ToHexString(response[3]);
                    }
                    else
                    {
                        if (response.Length == 5)
                        {
                            result = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757858)) + ResourceStringTable.LoadString(-800756651) + EcuHelpers.ToHexString(response[3]) + ResourceStringTable.LoadString(-800756651) + EcuHelpers.ToHexString(response[4]);
                        }
                        else
                        {
                            if (response.Length > 5)
                            {
                                result = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757858)) + ResourceStringTable.LoadString(-800756651) + EcuHelpers.ToHexString(response[3]) + ResourceStringTable.LoadString(-800756651) + EcuHelpers.ToHexString(response[4]) + ResourceStringTable.LoadString(-800756651) + EcuHelpers.ToHexString(response[5]);
                            }
                        }
                    }
                }
            }
        }
        // Reported with true whether or not the routine produced a reply.
        this.ReportResult(true, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757885)), result);
    }

    /// <summary>
    /// Reads, changes and writes back one byte. Byte 3 of the reply to Frames[0] is masked with the
    /// first key byte and XORed with the second, then written into byte 3 of Frames[1] and sent.
    /// For read 0x5A and key "F00F", 0x5A &amp; 0xF0 = 0x50, then ^ 0x0F gives 0x5F.
    /// </summary>
    private void WriteMaskedByte(DeviceCommand command)
    {
        byte[] response = Exchange(command.Frames[0]);
        // A reply shorter than 4 bytes, including the empty one of a failed exchange, ends the
        // command before anything is written.
        if (response.Length < 4)
        {
            string message = string.Empty;
            this.ReportResult(false, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757775)), message);
            return;
        }
        byte value = response[3];
        byte mask = byte.Parse(command.Keys[0].Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
        byte xor = byte.Parse(command.Keys[0].Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
        value = (byte)(value & mask);
        value = (byte)(value ^ xor);
        Thread.Sleep(1000);
        // Frames[1] is changed in place, so the command keeps the last written byte for any later
        // run.
        command.Frames[1][3] = value;
        response = Exchange(command.Frames[1]);
        // Uses the same rejection and reason rules as SendSequence, and on success it waits
        // another second.
        if (response.Length == 0 || (response.Length > 1 && response[1] == 127))
        {
            string reason = string.Empty;
            if (response.Length <= 3 || response[3] != 34)
            {
                if (response.Length > 3 && response[3] == 17)
                {
                    reason = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757786));
                }
            }
            else
            {
                reason = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757781));
            }
            this.ReportResult(false, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757775)), reason);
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
        byte[] response = Exchange(command.Frames[0]);
        if (response.Length < 4)
        {
            string message = string.Empty;
            this.ReportResult(false, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757775)), message);
            return;
        }
        byte[] frame = (byte[])command.Frames[1].Clone();
        // Bytes 0 to 2 of the written frame are copied unchanged from Frames[1].
        for (int i = 3; i < command.Frames[1].Length; i++)
        {
            byte value = 0;
            if (response.Length > i)
            {
                value = response[i];
            }
            byte newBits = command.Frames[1][i];
            byte mask = byte.Parse(command.Keys[0].Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
            mask = (byte)(mask ^ 255);
            value = (byte)(value & mask);
            value = (byte)(value | newBits);
            frame[i] = value;
        }
        Thread.Sleep(1000);
        response = Exchange(frame);
        // Uses the same rejection and reason rules as WriteMaskedByte.
        if (response.Length == 0 || (response.Length > 1 && response[1] == 127))
        {
            string reason = string.Empty;
            if (response.Length <= 3 || response[3] != 34)
            {
                if (response.Length > 3 && response[3] == 17)
                {
                    reason = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757786));
                }
            }
            else
            {
                reason = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757781));
            }
            this.ReportResult(false, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757775)), reason);
            return;
        }
        Thread.Sleep(1000);
        this.ReportResult(false, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757885)), string.Empty);
    }

    /// <summary>
    /// Makes one exchange and decodes it with DecodePayload. A failed exchange yields an empty
    /// array and so an empty string.
    /// </summary>
    public override string ReadValue(byte[] request, string format, int skip, int maxLength, string[] keys)
    {
        byte[] response = Exchange(request);
        return DecodePayload(response, format, skip, maxLength, keys);
    }

    /// <summary>
    /// Builds 8-byte frames, each starting with the address. A request shorter than 8 bytes fits
    /// one frame: the address, then up to 7 request bytes, zero-padded. For example {2,33,162}
    /// becomes [address,2,33,162,0,0,0,0]. Longer requests use a first frame marked 16 that carries 6 bytes,
    /// then continuation frames numbered 32 upward that carry 6 bytes each.
    /// </summary>
    private byte[] Transmit(byte[] request)
    {
        // Leftover input is discarded so that the next ReadResponse starts with this request's
        // reply.
        if (port.BytesToRead > 0)
        {
            port.ReadExisting();
        }
        List<byte[]> frames = new List<byte[]>();
        // A 7-byte request still fits one frame next to the address, while an 8-byte request takes
        // the multi-frame path.
        if (request.Length < 8)
        {
            frames.Add(new byte[8]);
            frames[0][0] = address;
            for (int i = 0; i < frames[0].Length - 1; i++)
            {
                if (i < request.Length)
                {
                    frames[0][i + 1] = request[i];
                }
                else
                {
                    frames[0][i + 1] = 0;
                }
            }
        }
        else
        {
            frames.Add(new byte[8]);
            frames[0][0] = address;
            frames[0][1] = 16;
            int position = 0;
            for (int j = 2; j < frames[0].Length; j++)
            {
                if (position < request.Length)
                {
                    frames[0][j] = request[position];
                    position++;
                }
                else
                {
                    frames[0][j] = 0;
                }
            }
            // Numbers run from 32 to 46, so at most 15 continuation frames follow. With 6 bytes
            // each, requests longer than 96 bytes are not sent in full. A 10-byte request gives a
            // first frame with 6 bytes and frame 32 with 4 bytes and two zeros.
            byte frameNumber = 32;
            while (position < request.Length && frameNumber < 47)
            {
                frames.Add(new byte[8]);
                int index = frames.Count - 1;
                frames[index][0] = address;
                frames[index][1] = frameNumber;
                frameNumber += 1;
                for (int k = 2; k < frames[index].Length; k++)
                {
                    if (position < request.Length)
                    {
                        frames[index][k] = request[position];
                        position++;
                    }
                    else
                    {
                        frames[index][k] = 0;
                    }
                }
            }
        }
        // isReady chooses between two sets of adapter commands around multi-frame sending.
        if (frames.Count > 1 && this.isReady)
        {
            this.SendCommand(ResourceStringTable.LoadString(-800663647));
        }
        this.WriteLine(EcuHelpers.ToHexString(frames[0]));
        this.lastActivityTime = SessionLog.ElapsedMilliseconds();
        // The first frame's reply is read before the rest are sent. Without isReady, a reply
        // holding any of three markers, or lacking the expected one, returns an empty array and
        // the rest are never sent.
        if (frames.Count > 1)
        {
            SessionLog.Log(ResourceStringTable.LoadString(-800757923), 0);
            string firstReply = this.ReadResponse();
            if (!this.isReady && (firstReply.Contains(ResourceStringTable.LoadString(-800757919)) || firstReply.Contains(ResourceStringTable.LoadString(-800757889)) || firstReply.Contains(ResourceStringTable.LoadString(-800778101)) || !firstReply.Contains(ResourceStringTable.LoadString(-800777708))))
            {
                return new byte[0];
            }
            if (this.isReady)
            {
                this.SendCommand(ResourceStringTable.LoadString(-800663618));
            }
            else
            {
                if (AppSettings.InterfaceNumber() == 4)
                {
                    this.SendCommand(ResourceStringTable.LoadString(-800773583));
                }
                else
                {
                    this.SendCommand(ResourceStringTable.LoadString(-800777681));
                }
            }
            // One more adapter command is sent before the last continuation frame. The reply to
            // every continuation frame but the last is read and dropped, and the last one is read
            // just below.
            for (int i = 1; i < frames.Count; i++)
            {
                if (i == frames.Count - 1)
                {
                    this.SendCommand(ResourceStringTable.LoadString(-800758734));
                }
                this.WriteLine(EcuHelpers.ToHexString(frames[i]));
                this.lastActivityTime = SessionLog.ElapsedMilliseconds();
                if (i < frames.Count - 1)
                {
                    this.ReadResponse();
                }
            }
        }
        string reply = this.ReadResponse();
        // With isReady, up to two extra address-prefixed lines are sent when the reply holds this
        // marker, and each new reply replaces the old one.
        if (this.isReady && reply.Contains(ResourceStringTable.LoadString(-800757919)))
        {
            this.WriteLine(EcuHelpers.ToHexString(this.address) + ResourceStringTable.LoadString(-800757847));
            reply = this.ReadResponse();
            if (this.isReady && reply.Contains(ResourceStringTable.LoadString(-800757919)))
            {
                this.WriteLine(EcuHelpers.ToHexString(this.address) + ResourceStringTable.LoadString(-800757847));
                reply = this.ReadResponse();
            }
        }
        // normalModeCommand follows every multi-frame request.
        if (frames.Count > 1)
        {
            this.SendCommand(this.normalModeCommand);
        }
        // Any of these markers means there is no usable data, and the result is empty.
        if (reply.Contains(ResourceStringTable.LoadString(-800757919)) || reply.Contains(ResourceStringTable.LoadString(-800757889)) || reply.Contains(ResourceStringTable.LoadString(-800778101)))
        {
            return new byte[0];
        }
        // Only the first line, up to a CR, LF or '>', is parsed.
        int lineEnd = 0;
        while (lineEnd < reply.Length && reply[lineEnd] != '\r' && reply[lineEnd] != '\n' && reply[lineEnd] != '>')
        {
            lineEnd++;
        }
        string line = reply.Substring(0, lineEnd);
        byte[] lineBytes = EcuHelpers.FromHexString(line);
        // The first byte must be 241. Anything else, or fewer than 2 bytes, gives an empty result.
        if (lineBytes.Length < 2 || lineBytes[0] != 241)
        {
            return new byte[0];
        }
        List<byte> data = new List<byte>();
        // Byte 1 below 16 marks a single-frame reply, whose data from index 1 includes the length
        // byte. A value from 16 to 31 marks the first part of a longer reply, whose data starts at
        // index 2.
        if (lineBytes[1] < 16)
        {
            for (int i = 1; i < lineBytes.Length; i++)
            {
                data.Add(lineBytes[i]);
            }
        }
        else
        {
            if (lineBytes[1] >= 16 && lineBytes[1] < 32)
            {
                for (int i = 2; i < lineBytes.Length; i++)
                {
                    data.Add(lineBytes[i]);
                }
                if (AppSettings.InterfaceNumber() == 4)
                {
                    this.SendCommand(this.flowControlModeCommand);
                }
                // An address-prefixed line asks for the rest of the reply, and the answer to it is
                // read in one piece.
                this.WriteLine(EcuHelpers.ToHexString(this.address) + ResourceStringTable.LoadString(-800663605));
                reply = this.ReadResponse();
                if (AppSettings.InterfaceNumber() == 4)
                {
                    this.SendCommand(this.normalModeCommand);
                }
                // On interface 5, this marker in the flow-control reply causes the first frame to be
                // resent after a busy-wait of 180 ms. The data gathered so far is discarded and
                // replaced by the new first frame's data.
                if (AppSettings.InterfaceNumber() == 5)
                {
                    if (reply.Contains(ResourceStringTable.LoadString(-800757919)))
                    {
                        this.WriteLine(EcuHelpers.ToHexString(frames[0]));
                        this.lastActivityTime = SessionLog.ElapsedMilliseconds();
                        while (this.lastActivityTime + 180 > SessionLog.ElapsedMilliseconds())
                        {
                        }
                        this.WriteLine(EcuHelpers.ToHexString(this.address) + ResourceStringTable.LoadString(-800663605));
                        reply = this.ReadResponse();
                        if (reply.Contains(ResourceStringTable.LoadString(-800757919)) || reply.Contains(ResourceStringTable.LoadString(-800757889)) || reply.Contains(ResourceStringTable.LoadString(-800778101)))
                        {
                            return new byte[0];
                        }
                        lineEnd = 0;
                        while (lineEnd < reply.Length && reply[lineEnd] != '\r' && reply[lineEnd] != '\n' && reply[lineEnd] != '>')
                        {
                            lineEnd++;
                        }
                        line = reply.Substring(0, lineEnd);
                        lineBytes = EcuHelpers.FromHexString(line);
                        if (lineBytes.Length < 2 || lineBytes[0] != 241)
                        {
                            return new byte[0];
                        }
                        data.Clear();
                        for (int i = 2; i < lineBytes.Length; i++)
                        {
                            data.Add(lineBytes[i]);
                        }
                        reply = this.ReadResponse();
                    }
                }
                // Each line of the remaining reply is split off and parsed, and lines with 241
                // first and 32 or more in byte 1 add their bytes from index 2. The loop runs while
                // the reply starts with the loaded string.
                while (reply.StartsWith(ResourceStringTable.LoadString(-800758768)))
                {
                    lineEnd = 0;
                    line = string.Empty;
                    while (lineEnd < reply.Length && reply[lineEnd] != '\r' && reply[lineEnd] != '\n' && reply[lineEnd] != '>')
                    {
                        lineEnd++;
                    }
                    line = reply.Substring(0, lineEnd);
                    reply = reply.Substring(lineEnd + 1);
                    lineBytes = EcuHelpers.FromHexString(line);
                    if (lineBytes.Length > 2 && lineBytes[0] == 241 && lineBytes[1] >= 32)
                    {
                        for (int i = 2; i < lineBytes.Length; i++)
                        {
                            data.Add(lineBytes[i]);
                        }
                    }
                }
            }
        }
        SessionLog.Log(ResourceStringTable.LoadString(-800778061) + EcuHelpers.ToHexString(data.ToArray()), 0);
        byte[] result = new byte[0];
        // data[0] is the length byte. The result keeps it plus that many bytes, and only when
        // enough bytes arrived. For example, {3,97,50,118,0,0} yields {3,97,50,118}. If the length
        // is zero or larger than the data, the result is empty.
        if (data.Count > 0 && data[0] > 0 && data[0] < data.Count)
        {
            result = new byte[data[0] + 1];
            for (int i = 0; i <= data[0]; i++)
            {
                result[i] = data[i];
            }
        }
        return result;
    }

    /// <summary>
    /// Serialises every adapter exchange across the UI, poll and keep-alive threads through isBusy.
    /// An empty reply is retried once after 100 ms. lastActivityTime is stamped on each exchange so
    /// KeepAliveLoop only fires after real idle time.
    /// </summary>
    private byte[] Exchange(byte[] request)
    {
        byte[] response;
        try
        {
            TakePort();
            lastActivityTime = SessionLog.ElapsedMilliseconds();
            response = Transmit(request);
            // Only one retry is made, and a second empty reply is returned as is.
            if (response.Length == 0)
            {
                Thread.Sleep(100);
                response = Transmit(request);
            }
            lastActivityTime = SessionLog.ElapsedMilliseconds();
            isBusy = false;
            return response;
        }
        catch (Exception ex)
        {
            // During an open session an exception closes the device with CloseDevice(true), and
            // once isClosed is set it is only swallowed. Either way isBusy is cleared and an empty
            // array is returned, which callers here treat as no reply.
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
    /// Cuts the value bytes out of a reply and passes them to DecodeValue with the format and keys.
    /// </summary>
    public string DecodePayload(byte[] response, string format, int skip, int maxLength, string[] keys)
    {
        string result = string.Empty;
        // The 2 covers the length byte and byte 1, so SkipBytes counts from index 2. For
        // {4,97,72,1,14} with SkipBytes 0 and MaxLength 2, the value bytes are {72,1}.
        skip += 2;
        // The result is empty when nothing follows the skipped bytes, which also covers the empty
        // reply of a failed exchange. With SkipBytes 0 or more, this check leaves index 1 in
        // range.
        if (response.Length <= skip)
        {
            return result;
        }
        // A reply with 127 in byte 1 decodes to empty unless the format equals one particular
        // string.
        if (response[1] == 127 && format != ResourceStringTable.LoadString(-800756627))
        {
            return result;
        }
        int count = response.Length - skip;
        if (maxLength < count)
        {
            count = maxLength;
        }
        byte[] data = new byte[count];
        for (int i = 0; i < data.Length; i++)
        {
            data[i] = response[i + skip];
        }
        return this.DecodeValue(data, format, keys);
    }

    /// <summary>
    /// On interface 5, every occurrence of the separator string is removed before sending. The log shows
    /// the text as it was sent.
    /// </summary>
    private void WriteLine(string line)
    {
        if (AppSettings.InterfaceNumber() == 5)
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
        string reply = ReadResponse();
        if (!reply.Contains(ResourceStringTable.LoadString(-800777995)))
        {
            SessionLog.Log(ResourceStringTable.LoadString(-800778226) + command + ResourceStringTable.LoadString(-800778234), 0);
        }
        lastActivityTime = SessionLog.ElapsedMilliseconds();
    }

    /// <summary>
    /// Reads one byte at a time, each cast to a char, until the text ends with the prompt string,
    /// with no length limit. When no byte arrives within port.ReadTimeout, ReadByte throws a
    /// TimeoutException, which reaches the caller.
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
    /// Runs while isClosed is false. Outside simulation it exits when the port closes. A cycle
    /// starts only after PollPeriod has passed and no exchange is in progress.
    /// </summary>
    private void PollLoop()
    {
        SessionLog.Log(ResourceStringTable.LoadString(-800778177), 1);
        SessionLog.LastPollTime = 0;
        // Shared only within one cycle and cleared at its end. Commands with the same first frame
        // therefore cost one exchange per cycle, and every cycle asks again.
        SortedList<string, byte[]> cachedReplies = new SortedList<string, byte[]>();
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
                // The cycle start is stamped before any command runs, and the duration below is
                // measured from it.
                SessionLog.LastPollTime = SessionLog.ElapsedMilliseconds();
                // With SendPollCommands off, a due cycle only sleeps and leaves isUpdated, the
                // cache and the timing values untouched.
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
                                byte[][] samples = new byte[][]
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
                                // Every enabled command first gets a random number from 0 to 99.
                                // The tests below replace it with a decoded sample when the
                                // protocol, an option prefix or the title matches.
                                command.SetResult(random.Next(0, 100).ToString());
                                if (command.Protocol == ResourceStringTable.LoadString(-800778156))
                                {
                                    command.SetResult(DecodePayload(samples[0], command.Options, command.SkipBytes, command.MaxLength, command.Keys));
                                }
                                else
                                {
                                    if (command.Options.StartsWith(ResourceStringTable.LoadString(-800756291)))
                                    {
                                        command.SetResult(DecodePayload(samples[0], command.Options, command.SkipBytes, command.MaxLength, command.Keys));
                                    }
                                    else
                                    {
                                        if (command.Options.StartsWith(ResourceStringTable.LoadString(-800756280)))
                                        {
                                            command.SetResult(DecodePayload(samples[6], command.Options, command.SkipBytes, command.MaxLength, command.Keys));
                                        }
                                        else
                                        {
                                            if (command.Title == ResourceStringTable.LoadString(-800778132))
                                            {
                                                command.SetResult(DecodePayload(samples[7], command.Options, command.SkipBytes, command.MaxLength, command.Keys));
                                            }
                                        }
                                    }
                                }
                                Thread.Sleep(50);
                            }
                            else
                            {
                                if (cachedReplies.ContainsKey(EcuHelpers.ToHexString(command.Frames[0])))
                                {
                                    byte[] cached = cachedReplies[EcuHelpers.ToHexString(command.Frames[0])];
                                    command.SetResult(DecodePayload(cached, command.Options, command.SkipBytes, command.MaxLength, command.Keys));
                                }
                                else
                                {
                                    byte[] response = Exchange(command.Frames[0]);
                                    command.SetResult(DecodePayload(response, command.Options, command.SkipBytes, command.MaxLength, command.Keys));
                                    cachedReplies.Add(EcuHelpers.ToHexString(command.Frames[0]), response);
                                }
                                // Checked after each command, so a disconnect during a cycle stops
                                // the loop before the cycle finishes.
                                if (isClosed)
                                {
                                    SessionLog.Log(ResourceStringTable.LoadString(-800778122), 1);
                                    return;
                                }
                            }
                        }
                    }
                    // isUpdated is set once all commands of a cycle are done.
                    isUpdated = true;
                    int duration = SessionLog.ElapsedMilliseconds() - SessionLog.LastPollTime;
                    // MaxPollDuration first grows to the longest cycle. With AdaptivePolling off
                    // it is then lowered to the current duration too, so it and PollPeriod follow
                    // the last cycle: cycles of 300, 500 and 200 ms set PollPeriod to 300, 500,
                    // then 200. With AdaptivePolling on, PollPeriod is left alone here.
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
                    cachedReplies.Clear();
                }
            }
        }
        SessionLog.Log(ResourceStringTable.LoadString(-800777830), 1);
    }

    /// <summary>
    /// Checks every 10 ms and sends keepAliveRequest when the link has been idle longer than
    /// keepAliveInterval and no exchange is running. Each exchange stamps lastActivityTime, so
    /// regular traffic keeps it from firing.
    /// </summary>
    private void KeepAliveLoop()
    {
        SessionLog.Log(ResourceStringTable.LoadString(-800777813), 1);
        while (!isClosed)
        {
            Thread.Sleep(10);
            // Unlike PollLoop, this exit has no simulation exception. Connect starts this loop
            // only outside simulation.
            if (port == null || !port.IsOpen)
            {
                SessionLog.Log(ResourceStringTable.LoadString(-800777796), 1);
                return;
            }
            if (SessionLog.ElapsedMilliseconds() > lastActivityTime + keepAliveInterval && !isBusy)
            {
                byte[] response = Exchange(keepAliveRequest);
                if (response.Length < 2 || response[1] != 126)
                {
                    SessionLog.Log(ResourceStringTable.LoadString(-800777792), 1);
                    failureCount++;
                    // The session ends only on an empty reply once the failure counter is above
                    // 1, so the first miss is tolerated. A non-empty bad reply only adds to the
                    // counter.
                    if (response.Length == 0 && failureCount > 1)
                    {
                        SessionLog.Log(ResourceStringTable.LoadString(-800777751), 1);
                        CloseDevice(true);
                    }
                }
                else
                {
                    // A good reply resets the counter, so closing takes two bad replies with no
                    // good one between them, the later one empty.
                    failureCount = 0;
                }
            }
        }
        SessionLog.Log(ResourceStringTable.LoadString(-800777733), 1);
    }
}
