/*
 * Runs a serial diagnostic session with one ECU, either over a real port or in a simulation mode
 * that answers from built-in sample blocks. Connect wakes the ECU by sending its address one bit
 * at a time on the line, then checks the sync and key bytes and answers with an inverted key byte.
 * After that, every exchange is a block: each byte sent is read back and acknowledged by its
 * complement, and both sides keep a running block counter. Once connected, two high-priority
 * threads run until isClosed is set: PollLoop refreshes the enabled poll commands, and
 * KeepAliveLoop sends a block whenever the line has been quiet too long. The two threads share the
 * port, lastActivityTime, blockCounter and failureCount, and SendBlock lets only one exchange run
 * at a time through isBusy. Trouble codes are read and cleared with fixed command blocks, and
 * ReadText turns any answer block into the text a command asks for.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Collections;
using System.IO.Ports;

/// <summary>
///   Serial communication with the ECU
/// </summary>
public sealed class SerialDeviceReader : SerialDevice4
{
    /// <summary>
    ///   Keep-alive command
    /// </summary>
    private readonly byte[] keepAliveCommand = new byte[] { 3, 0, 9, 3 };

    /// <summary>
    ///   Communication counter
    /// </summary>
    private byte blockCounter;

    /// <summary>
    ///   Wait time before each byte sent
    /// </summary>
    private int byteDelay = 3;

    /// <summary>
    ///   Wait time between polled values in simulation mode
    /// </summary>
    private int simulationDelay = 40;

    /// <summary>
    ///   Wait time before each block sent
    /// </summary>
    private int blockDelay = 3;

    /// <summary>
    ///   Test present response time without receiving anything
    /// </summary>
    private int keepAliveInterval = 350;

    /// <summary>
    ///   Acknowledge command
    /// </summary>
    private readonly byte[] ackCommand = new byte[] { 3, 0, 9, 3 };

    /// <summary>
    ///   Trouble code response used in simulation mode
    /// </summary>
    private byte[] simulatedTroubleCodes = new byte[]
                                      {
                                          0x15, 0xfc, 0x3c, 0x4b, 0x31, 0x73, 0x08, 0x0e, 0x47, 0x37, 0xa1,
                                          0x93, 0x0e, 0x61, 0x3f, 0xa7, 0xaa, 0x02, 0x46, 0x51, 0xbc, 0xa0
                                      };

    /// <summary>
    ///   Read trouble codes command
    /// </summary>
    private readonly byte[] readTroubleCodesCommand = new byte[] { 3, 0, 7, 3 };

    /// <summary>
    ///   Clear trouble codes command
    /// </summary>
    private readonly byte[] clearTroubleCodesCommand = new byte[] { 3, 0, 5, 3 };

    /// <summary>
    ///   List of all trouble codes
    /// </summary>
    private readonly string[] troubleCodeNames = new[]
                                        {
                                            ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777618)),
                                            ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800758269)),
                                            ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800758019)),
                                            ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800758264)),
                                            ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800758236)),
                                            ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800758231)),
                                            ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777607)),
                                            ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777612)),
                                            ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777329)),
                                            ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800758242)),
                                            ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777318)),
                                            ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777323)),
                                            ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777312)),
                                            ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777285)),
                                            ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777290)),
                                            ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777279)),
                                            ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777252)),
                                            ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777257)),
                                            ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777246))
                                        };

    /// <summary>
    ///   Initializes a new instance of the <see cref="SerialDeviceReader" /> class
    /// </summary>
    /// <param name="address">ECU address</param>
    /// <param name="initCommands">Commands read once after connecting</param>
    /// <param name="pollCommands">Commands read periodically</param>
    public SerialDeviceReader(byte address, List<DeviceCommand> initCommands, List<DeviceCommand> pollCommands)
    {
        // The constructor only stores its arguments, and nothing is sent until Connect is called.
        this.address = address;
        // Poll commands go into sendQueue, which PollLoop walks on every round, and init commands
        // go into receiveQueue, which Connect answers once; the field names do not match their
        // roles.
        this.sendQueue = pollCommands;
        this.receiveQueue = initCommands;
    }

    /// <summary>
    ///   Initiates communication between PC and ECU
    /// </summary>
    /// <param name="dialog">The dialog that can cancel the connection</param>
    /// <param name="probeOnly">Reads the identification once and closes again</param>
    public override void Connect(WarningDialog dialog, bool probeOnly)
    {
        try
        {
            // The count of consecutive failed exchanges starts at zero for each new session, so
            // failures from an earlier session cannot close this one early.
            this.failureCount = 0;
            byte[] response = new byte[0];
            // Outside probe mode there is a settle wait of five 100 ms sleeps, about half a
            // second, and Escape is checked before each sleep so the user can cancel.
            if (!probeOnly)
            {
                int wait = 0;
                while (true)
                {
                    if (dialog != null && dialog.IsEscapePressed()) throw new Exception(ResourceStringTable.LoadString(-800759542));
                    Thread.Sleep(100);
                    if (5 <= ++wait)
                        break;
                }
            }

            if (SessionLog.SimulationMode)
            {
                // Only samples[3] is read in this path; it stands in for the identification answer
                // that a real connection collects during the handshake.
                byte[][] samples = new byte[4][];
                samples[0] = new byte[] {(byte) 0x1a, 0x00, 0xf6, 0x5f, 0x44, 0x35, 0x68, 0x5f, 0x5f, 0x41, 0x38, 0x5f, 0x5f, 0x41, 0x30, 0x34, 0x36, 0x34, 0x37, 0x33, 0x39, 0x38, 0x34, 0x33, 0x32, 0x39, 0x03};
                samples[1] = new byte[] {(byte) 0x1a, 0x00, 0xf6, 0x5f, 0x44, 0x35, 0x6d, 0x5f, 0x5f, 0x41, 0x44, 0x5f, 0x5f, 0x42, 0x30, 0x34, 0x36, 0x35, 0x33, 0x34, 0x37, 0x30, 0x34, 0x33, 0x39, 0x39, 0x37, 0x03};
                samples[2] = new byte[] {(byte) 0x0e, 0x00, 0xf6, 0x14, 0x07, 0x03, 0x16, 0x10, 0x10, 0x06, 0x00, 0x51, 0x71, 0x18, 0x16, 0x03};
                samples[3] = new byte[] {(byte) 0x0d, 0xf6, 0x34, 0x39, 0x39, 0x33, 0x30, 0x32, 0x31, 0x36, 0x32, 0x30, 0x33, 0x39, 0x36, 0x35, 0x35, 0x33, 0x37, 0x32, 0x32, 0x32, 0x37, 0x30, 0x30, 0x20, 0x34, 0x30, 0x34, 0x20, 0x36, 0x34};

                Thread.Sleep(2000);
                SessionLog.Log(ResourceStringTable.LoadString(-800759548), 1);

                this.ecuCode = ResourceStringTable.LoadString(-800767759);
                int index = 0;

                while (true)
                {
                    if (index >= this.receiveQueue.Count) break;

                    var command = this.receiveQueue[index];
                    // A command whose first frame starts with 0 asks for the ECU code itself,
                    // which simulation sets to a fixed resource string instead of the hex key
                    // bytes.
                    if (command.Frames[0][0] == 0)
                        command.SetResult(this.ecuCode);
                    else
                        command.SetResult(this.ReadText(samples[3], command.Options, command.SkipBytes, command.MaxLength, command.Keys));
                    ++index;
                }
                // Only the poll thread is started in simulation, because no keep-alive blocks are
                // needed without a real line.
                this.isClosed = false;
                this.isConnected = true;

                Thread simulationThread = new Thread(this.PollLoop);
                simulationThread.Priority = ThreadPriority.Highest;
                simulationThread.Start();
                this.OnConnected();
                return;
            }

            // Interface 4 needs an extra handshake and a 500 ms settle time before the serial
            // port is opened.
            if (AppSettings.InterfaceNumber() == 4)
            {
                EcuSerialSession.RunHandshake();
                Thread.Sleep(500);
            }

            try
            {
                // The port runs at 4800 baud with 8 data bits, no parity and one stop bit, and has
                // no flow control, because the handshake drives RTS and the break state by hand.
                this.port = new SerialPort(AppSettings.DeviceName(), 4800, Parity.None, 8, StopBits.One)
                              {
                                  WriteBufferSize = 2,
                                  ReceivedBytesThreshold = 1000,
                                  Handshake = Handshake.None
                              };
                this.port.Open();
                SessionLog.Log(ResourceStringTable.LoadString(-800758841), 1);
            }
            catch (Exception ex)
            {
                // The exception text is kept as the failure reason, while the thrown message is a
                // fixed resource string, so the outer catch can pass false to CloseDevice for a
                // port that never opened.
                this.failureReason = ex.Message;
                SessionLog.Log(ex.Message, 1);
                throw new Exception(ResourceStringTable.LoadString(-800758671));
            }

            if (dialog != null && dialog.IsEscapePressed())
            {
                throw new Exception(ResourceStringTable.LoadString(-800759542));
            }

            // A full connect tries the wake-up and handshake up to three times, while a probe
            // tries only once.
            int attempts = 3;
            if (probeOnly)
            {
                attempts = 1;
            }

            while (true)
            {
                if (attempts <= 0) break;

                try
                {
                    // A BitArray built from a one-byte array puts the least significant bit at
                    // index 0, so the address goes out low bit first.
                    var addressBits = new BitArray(new[] {address});
                    lastActivityTime = SessionLog.ElapsedMilliseconds();
                    // During the address phase reads time out after 1 ms; the timeout is raised to
                    // 1000 ms once the ECU is expected to answer.
                    port.ReadTimeout = 1;
                    SessionLog.Log(ResourceStringTable.LoadString(-800772679), 1);
                    // Step -1 is the start bit, which holds the line in break, and steps 0 to 7
                    // are the address bits, nine levels in all.
                    for (int bit = -1; bit < addressBits.Length; bit++)
                    {
                        if (bit == -1)
                        {
                            port.RtsEnable = true;
                            port.BreakState = true;
                        }
                        else
                        {
                            // A 1 bit clears the break and RTS, leaving the line idle, and a 0 bit
                            // sets them, so the level on the line follows the bit value.
                            port.RtsEnable = !addressBits[bit];
                            port.BreakState = !addressBits[bit];
                        }

                        // Each level is held for 200 ms, which is five bits per second, so the
                        // whole address takes about 1.8 s; the first 130 ms are slept in 10 ms
                        // steps.
                        while (true)
                        {
                            if (lastActivityTime + 130 <= SessionLog.ElapsedMilliseconds())
                                break;
                            Thread.Sleep(10);
                        }

                        // The last 70 ms are spun instead of slept, since Thread.Sleep is too
                        // coarse to end a bit at an exact time.
                        do
                        {
                        } while ((lastActivityTime + 200) > SessionLog.ElapsedMilliseconds());

                        lastActivityTime = SessionLog.ElapsedMilliseconds();
                    }

                    // Releasing the break after the last bit returns the line to idle, which acts
                    // as the stop bit.
                    port.RtsEnable = false;
                    port.BreakState = false;

                    try
                    {
                        // Any bytes left over from the address phase are thrown away, and a
                        // failure of this read is ignored, so the next read sees the ECU's first
                        // answer byte.
                        port.ReadExisting();
                    }
                    catch (Exception)
                    {
                    }

                    port.ReadTimeout = 1000;
                    lastActivityTime = SessionLog.ElapsedMilliseconds();

                    SessionLog.Log(ResourceStringTable.LoadString(-800772667), 1);
                    // The checksum adds the sync byte and the four key bytes with byte wraparound,
                    // and only the low 7 bits are compared.
                    byte checksum = 0;

                    byte syncByte = (byte) port.ReadByte();
                    checksum += syncByte;
                    // Any sync byte other than 85 fails this attempt and leads to a retry in the
                    // catch below.
                    if (syncByte != 85)
                    {
                        SessionLog.Log(ResourceStringTable.LoadString(-800772637), 1);
                        throw new Exception(ResourceStringTable.LoadString(-800772835));
                    }

                    byte key1 = (byte) port.ReadByte();
                    checksum += key1;
                    byte key2 = (byte) port.ReadByte();
                    checksum += key2;
                    byte key3 = (byte) port.ReadByte();
                    checksum += key3;
                    byte key4 = (byte) port.ReadByte();
                    checksum += key4;
                    byte received = (byte) port.ReadByte();
                    byte lastByte = received;
                    // Only the low 7 bits take part. For example, sync 85 with keys 1, 2, 3 and 4
                    // sums to 95, and a received byte of 0xDF (223) masked with 127 is also 95, so
                    // the check passes.
                    received &= 127;
                    checksum &= 127;
                    if (received != checksum)
                    {
                        SessionLog.Log(ResourceStringTable.LoadString(-800772816), 1);
                        throw new Exception(ResourceStringTable.LoadString(-800772770));
                    }

                    // The ECU code is the hex text of the four keys plus the unmasked last byte,
                    // so the top bit of that byte is kept in the code.
                    this.ecuCode = EcuHelpers.ToHexString(new[] {key1, key2, key3, key4, lastByte});
                    SessionLog.Log(ResourceStringTable.LoadString(-800758380) + this.ecuCode, 2);
                    // The ECU expects the second key byte inverted; for example, a key2 of 0x8A is
                    // answered with 0x75.
                    var answer = key2;
                    answer ^= 0xFF;
                    lastActivityTime = SessionLog.ElapsedMilliseconds();
                    SendByte(answer);

                    // The counter is set to 1 because the ECU's first block is expected to carry
                    // counter 1; ReceiveBlock then moves it on to 2 for the first block this side
                    // sends.
                    blockCounter = 1;

                    var collected = new List<byte>();

                    // The ECU starts talking without being asked, so its first block is received
                    // right away and kept whole, including its length and title bytes.
                    response = ReceiveBlock();
                    if (response.Length > 0)
                    {
                        for (int i = 0; i < response.Length; i++)
                            collected.Add(response[i]);
                    }

                    // Acknowledging the first block brings the next identification block, and its
                    // payload from index 2 is appended, so the init commands can read both blocks
                    // as one.
                    response = SendBlock(ackCommand);
                    if (response.Length > 2)
                    {
                        for (int i = 2; i < response.Length; i++)
                            collected.Add(response[i]);
                    }

                    // Setting attempts to 0 leaves the retry loop with the collected answer in
                    // response.
                    response = collected.ToArray();
                    attempts = 0;
                }
                catch (Exception)
                {
                    // A failed attempt clears the break so the line is idle again, and waits 2.5 s
                    // before the wake-up is repeated.
                    port.BreakState = false;
                    attempts--;
                    // The final failure throws its own message, which the outer catch maps to a
                    // separate failure reason.
                    if (attempts == 0)
                        throw new Exception(ResourceStringTable.LoadString(-800737999));
                    if (dialog != null && dialog.IsEscapePressed())
                    {
                        throw new Exception(ResourceStringTable.LoadString(-800759542));
                    }
                    Thread.Sleep(2500);
                }
            }

            SessionLog.Log(ResourceStringTable.LoadString(-800758391), 1);

            // A probe stops once the identification has been read, so no worker threads are
            // started and no commands are answered.
            if (probeOnly)
            {
                CloseDevice(false);
                return;
            }

            if (dialog != null && dialog.IsEscapePressed())
            {
                throw new Exception(ResourceStringTable.LoadString(-800759542));
            }

            // The keep-alive thread starts before the init commands are read, so the line is kept
            // awake while they run.
            var keepAliveThread = new Thread(this.KeepAliveLoop)
                          {
                              Priority = ThreadPriority.Highest
                          };

            // Both worker loops run only while isClosed is false; setting it to true elsewhere
            // is what stops them.
            isClosed = false;
            keepAliveThread.Start();

            // The poll thread also starts before the init commands, so both threads compete for
            // the port through isBusy in SendBlock.
            Thread pollThread = new Thread(this.PollLoop);
            pollThread.Priority = ThreadPriority.Highest;
            pollThread.Start();

            int commandIndex = 0;
            while (true)
            {
                if (commandIndex >= this.receiveQueue.Count) break;

                var command = this.receiveQueue[commandIndex];
                if (command.Frames[0][0] == 0)
                {
                    command.SetResult(this.ecuCode);
                }
                else if (command.Frames[0].Length > 2 && response.Length > 0 && command.Frames[0][0] == 3 && command.Frames[0][2] == 0)
                {
                    command.SetResult(this.ReadText(response, command.Options, command.SkipBytes, command.MaxLength, command.Keys));
                }
                else
                {
                    // Every other init command is sent live and waits its turn behind the worker
                    // threads in SendBlock.
                    command.SetResult(this.ReadValue(command.Frames[0], command.Options, command.SkipBytes, command.MaxLength, command.Keys));
                }
                ++commandIndex;
            }

            // isConnected is set only after every init command has a result, so listeners of
            // OnConnected see complete init data.
            this.isConnected = true;
            this.OnConnected();
        }
        catch (Exception error)
        {
            // The two mapped messages, cancel and final handshake failure, get their own failure
            // reasons; any other error keeps whatever reason was set before.
            if (error.Message == ResourceStringTable.LoadString(-800759542))
            {
                this.failureReason = ResourceStringTable.LoadString(-800758343);
            }

            if (error.Message == ResourceStringTable.LoadString(-800737999))
            {
                this.failureReason = ResourceStringTable.LoadString(-800772763);
            }

            SessionLog.Log(error.Message, 2);
            SessionLog.Log(ResourceStringTable.LoadString(-800758321), 1);
            // CloseDevice gets false for a final handshake failure, a port that could not open or
            // a cancel, and true for any other error.
            this.CloseDevice(error.Message != ResourceStringTable.LoadString(-800737999) && error.Message != ResourceStringTable.LoadString(-800758671) && error.Message != ResourceStringTable.LoadString(-800759542));
        }

    }

    /// <summary>
    ///   Disconnect the communication between PC and ECU
    /// </summary>
    /// <param name="showReason">Adds the reason note to the log</param>
    /// <param name="force">Specifies whether to disconnect also in simulation mode</param>
    public override void Disconnect(bool showReason, bool force)
    {
        // Once isClosed is true the disconnect has already run, so a second call does nothing.
        if (this.isClosed)
        {
            return;
        }

        // The log line is written even in simulation, where the session is not actually closed
        // unless force is set.
        SessionLog.Log(ResourceStringTable.LoadString(-800758319) + (showReason ? ResourceStringTable.LoadString(-800758300) : string.Empty), 1);
        if (SessionLog.SimulationMode && !force)
            return;

        this.isClosed = true;
        this.isConnected = false;

        // The pause gives the worker loops, which poll every 10 to 50 ms, time to see isClosed
        // and leave before the port is closed under them.
        Thread.Sleep(500);
        // The port is closed only when it exists and is open, and an error while closing is logged
        // rather than thrown, so OnDisconnected is always reached.
        if (this.port != null)
        {
            if (this.port.IsOpen)
            {
                try
                {
                    this.port.Close();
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

        // Listeners are notified last, after the threads have had time to stop and the port is
        // closed.
        this.OnDisconnected(force);
    }

    /// <summary>
    ///   Reads all trouble codes
    /// </summary>
    /// <returns>A collection of the codes</returns>
    public override List<PageRecord> ReadRecords()
    {
        byte[] response;

        List<PageRecord> records = new List<PageRecord>();

        // In simulation the stored sample answer is used, and ClearFaults can replace it with an
        // empty answer.
        if (SessionLog.SimulationMode)
        {
            response = simulatedTroubleCodes;
        }
        else
        {
            response = SendBlock(readTroubleCodesCommand);
        }

        // The title byte at index 1 must be 0xFC or 9; anything else, or a block shorter than two
        // bytes, logs an error and returns null rather than an empty list.
        if (response.Length < 2 || (response[1] != 0xfc && response[1] != 9))
        {
            SessionLog.Log(ResourceStringTable.LoadString(-800758411), 1);
            return null;
        }

        // Each trouble code fills five bytes from index 2, and the closing byte is not read; for
        // example, a 22-byte answer gives codes at 2, 7, 12 and 17.
        for (int index = 2; index < response.Length - 1; index += 5)
        {
            PageRecord record = new PageRecord();
            // The label is the hex text of the code's first byte with one resource string removed,
            // and Note gets the same text.
            record.Label = EcuHelpers.ToHexString(new[] { response[index] }).Replace(ResourceStringTable.LoadString(-800756651), string.Empty);
            // The second byte carries the kind: its low five bits choose a name, and bits 0x80,
            // 0x40 and 0x20 each add a state text.
            record.Kind = response[index + 1];
            record.Level = response[index + 4];
            record.Remark = string.Empty;
            record.Code = string.Empty;
            record.Comment = string.Empty;

            record.Note = EcuHelpers.ToHexString(new[] { response[index] }).Replace(ResourceStringTable.LoadString(-800756651), string.Empty);

            string name = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777367));
            // Kinds whose low five bits are 19 or more fall outside the name table and keep the
            // default name.
            if ((record.Kind & 0x1f) < this.troubleCodeNames.Length)
            {
                name = this.troubleCodeNames[record.Kind & 0x1f];
            }

            record.Remark = name;
            record.Tag += ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777372)) + ResourceStringTable.LoadString(-800756651) + name + ResourceStringTable.LoadString(-800777345);
            string state = string.Empty;
            // State texts are joined with a separator in the order 0x80, 0x40, 0x20; for example,
            // a kind of 0xA3 gives name index 3 and two state texts.
            if ((record.Kind & 0x80) != 0)
            {
                state += ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777080));
            }

            if ((record.Kind & 0x40) != 0)
            {
                state += (state.Length > 0 ? ResourceStringTable.LoadString(-800777085) : string.Empty) + ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777059));
            }

            if ((record.Kind & 0x20) != 0)
            {
                state += (state.Length > 0 ? ResourceStringTable.LoadString(-800777085) : string.Empty) + ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800758198));
            }

            record.Code = state;
            record.Tag += ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777048)) + ResourceStringTable.LoadString(-800756651) + state + ResourceStringTable.LoadString(-800777345);
            record.Tag += ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777053)) + ResourceStringTable.LoadString(-800756651) + record.Level + ResourceStringTable.LoadString(-800777345);
            // The fifth byte of the group is the level, and it is stored both as a number and as
            // text.
            record.Comment = string.Concat(record.Level);
            records.Add(record);
        }

        return records;
    }

    /// <summary>
    ///   Clears the trouble codes
    /// </summary>
    public override void ClearFaults()
    {
        if (SessionLog.SimulationMode)
        {
            // The new answer has title 0xFC, so ReadRecords accepts it, and with only two bytes
            // its loop runs zero times and returns an empty list.
            this.simulatedTroubleCodes = new byte[] {0x02, 0xfc};
            return;
        }
        var response = this.SendBlock(this.clearTroubleCodesCommand);
        // A real clear is only checked for title 9; a failure is logged and nothing is thrown or
        // retried.
        if (response.Length < 2 || response[1] != 9)
        {
            SessionLog.Log(ResourceStringTable.LoadString(-800758192), 1);
        }
    }

    /// <summary>
    ///   Runs a command on the ECU
    /// </summary>
    /// <param name="command">The command</param>
    protected override void Send(DeviceCommand command)
    {
        // Simulation waits 3 s and reports success only when the options contain a certain
        // resource string; otherwise it reports false.
        if (SessionLog.SimulationMode)
        {
            Thread.Sleep(3000);
            if (command.Options.Contains(ResourceStringTable.LoadString(-800757880)))
            {
                this.ReportResult(true, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757885)), ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757858)) + ResourceStringTable.LoadString(-800757847));
                return;
            }

            this.ReportResult(false, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757885)), string.Empty);
            return;
        }

        this.ExecuteCommand(command);
    }

    /// <summary>
    ///   Sends all frames of a command to the ECU
    /// </summary>
    /// <param name="command">The command</param>
    private void ExecuteCommand(DeviceCommand command)
    {
        // Only the first frame's answer is checked; an empty answer, or one whose title is not 9,
        // reports false and waits 1.8 s.
        byte[] response = this.SendBlock(command.Frames[0]);
        if (response.Length == 0 || (response.Length > 1 && response[1] != 9))
        {
            string result = string.Empty;
            this.ReportResult(false, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757775)), result);
            Thread.Sleep(1800);
            return;
        }

        // With three or more frames, each further frame is sent after a 2 s pause and its answer
        // is not checked.
        if (command.Frames.Length > 2)
        {
            for (int frame = 1; frame < command.Frames.Length; frame++)
            {
                Thread.Sleep(2000);
                this.SendBlock(command.Frames[frame]);
            }
        }
        else if (command.Frames.Length == 2)
        {
            // With exactly two frames, the second is sent after 8 s in total.
            for (int frame = 1; frame < command.Frames.Length; frame++)
            {
                Thread.Sleep(6000);
                Thread.Sleep(2000);
                this.SendBlock(command.Frames[frame]);
            }
        }
        else
        {
            // A single-frame command waits 9 s before the result is reported.
            Thread.Sleep(9000);
        }

        this.ReportResult(false, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757885)), string.Empty);
    }

    /// <summary>
    ///   Retrieves a string equivalent of a byte block
    /// </summary>
    /// <param name="command">Command</param>
    /// <param name="options">Data name</param>
    /// <param name="skipBytes">Where to start retrieving</param>
    /// <param name="maxLength">Length</param>
    /// <param name="keys">Bits</param>
    /// <returns>What was requested in string format</returns>
    public override string ReadValue(byte[] command, string options, int skipBytes, int maxLength, string[] keys)
    {
        // The command goes through SendBlock, so a failed exchange yields an empty block, and
        // ReadText turns that into an empty string.
        byte[] response = this.SendBlock(command);
        return this.ReadText(response, options, skipBytes, maxLength, keys);
    }

    /// <summary>
    ///   Sends a command (KWP)
    /// </summary>
    /// <param name="command">The command to be sent</param>
    /// <returns>The response by ECU</returns>
    private byte[] SendBlock(byte[] command)
    {
        // The result holds the first block whole, with its length and title, and only the payloads
        // of later blocks, so callers can check the title at result[1].
        var result = new List<byte>();
        try
        {
            // Only one block exchange may be on the line at a time; the poll and keep-alive
            // threads both wait here, one at a time, for isBusy to clear.
            this.TakePort();
            // Any exception is handled inside SendTelegram, which returns an empty array, so this
            // method does not throw for line errors.
            byte[] response = this.SendTelegram(command);
            for (int i = 0; i < response.Length; i++)
                result.Add(response[i]);

            // While the title byte is not 9 the ECU still has data, so it is acknowledged up to
            // ten more times and each payload from index 2 is appended. An answer without a title
            // byte ends the loop at once.
            for (int retries = 10; response.Length > 1 && response[1] != 9 && retries > 0; retries--)
            {
                response = this.SendTelegram(this.ackCommand);
                if (response.Length > 2)
                {
                    for (int i = 2; i < response.Length; i++)
                        result.Add(response[i]);
                }
            }
        }
        finally
        {
            this.isBusy = false;
        }

        // The finally above clears isBusy on every path, so a failed exchange cannot leave the
        // other thread waiting forever.
        return result.ToArray();
    }

    /// <summary>
    ///   Sends a command
    /// </summary>
    /// <param name="command">The command to be sent</param>
    /// <returns>The response by ECU</returns>
    private byte[] SendTelegram(byte[] command)
    {
        try
        {
            // Before a new block there is a gap of at least blockDelay ms after the last byte on
            // the line.
            while (SessionLog.ElapsedMilliseconds() < lastActivityTime + this.blockDelay)
            {
                Thread.Sleep(1);
            }

            // The first byte of a command block is its length. The ECU answers each byte with its
            // complement, and a wrong answer is only logged.
            var value = command[0];
            this.SendByte(value);
            var echo = (byte) this.port.ReadByte();
            if (echo != this.Complement(value))
            {
                SessionLog.Log(ResourceStringTable.LoadString(-800772250) + EcuHelpers.ToHexString(echo) + ResourceStringTable.LoadString(-800772571), 1);
            }

            // The counter is written into the caller's array itself, so the shared command arrays
            // always hold the last counter used; the ECU's answer is expected to carry the next
            // value.
            command[1] = this.blockCounter;
            this.blockCounter++;
            // Bytes from index 1 up to the one before last are sent, each with a complement check,
            // and the last array element is never sent; a fixed 0x03 end byte goes out instead.
            // For example, the ack block 3, n, 9, 3 sends 3, n, 9 and then 0x03.
            for (int i = 1; i < (command.Length - 1); i++)
            {
                value = command[i];
                this.SendByte(value);
                byte complement = (byte) this.port.ReadByte();
                if (complement != this.Complement(value))
                {
                    SessionLog.Log(ResourceStringTable.LoadString(-800772250) + EcuHelpers.ToHexString(complement) + ResourceStringTable.LoadString(-800772571), 1);
                }
            }

            // The end byte is not answered by the ECU, so the receive starts right after it.
            this.SendByte(0x03);
            byte[] response = ReceiveBlock();
            // failureCount counts consecutive failed exchanges and is reset by every successful one.
            failureCount = 0;
            return response;
        }
        catch (Exception ex)
        {
            if (!isClosed)
            {
                SessionLog.Log(ex.Message + ResourceStringTable.LoadString(-800778020), 1);
                // On the fourth failure in a row without success in between, CloseDevice(true) is called.
                if (failureCount > 2)
                {
                    isBusy = false;
                    SessionLog.Log(ResourceStringTable.LoadString(-800778026), 1);
                    CloseDevice(true);
                }
                failureCount++;
            }

            // isBusy is cleared here as well as in SendBlock's finally, and a failed exchange
            // always returns an empty array, never null.
            isBusy = false; 
            return new byte[0];
        }
    }

    /// <summary>
    ///   Retrieves a translation for a byte block
    /// </summary>
    /// <param name="data">Data bytes</param>
    /// <param name="options">Command type</param>
    /// <param name="skipBytes">Where to search</param>
    /// <param name="maxLength">Length</param>
    /// <param name="keys">Bits</param>
    /// <returns>The requested data (string)</returns>
    public string ReadText(byte[] data, string options, int skipBytes, int maxLength, string[] keys)
    {
        string result = string.Empty;
        // The skip is counted from index 1 rather than 0, so a skip of 0 starts at the title byte.
        skipBytes++;
        if (data.Length <= skipBytes)
        {
            return result;
        }

        // The slice runs to the end of the block unless maxLength is shorter; for example, a
        // 6-byte block with skip 2 and maxLength 2 takes indexes 3 and 4.
        int length = data.Length - skipBytes;
        if (maxLength < length)
        {
            length = maxLength;
        }

        var block = new byte[length];
        for (int i = 0; i < block.Length; i++)
        {
            block[i] = data[i + skipBytes];
        }

        result = this.DecodeValue(block, options, keys);
        return result;
    }

    /// <summary>
    ///   Sends a byte to ECU
    /// </summary>
    /// <param name="value">The command</param>
    private void SendByte(byte value)
    {
        // Each byte waits at least byteDelay ms after the last activity, in a busy wait.
        do
        {
        } while (SessionLog.ElapsedMilliseconds() < lastActivityTime + byteDelay);
        this.port.Write(new[] {value}, 0, 1);
        lastActivityTime = SessionLog.ElapsedMilliseconds();
        SessionLog.Log(ResourceStringTable.LoadString(-800772419) + EcuHelpers.ToHexString(value), 0);
        // The line gives back every byte written to it, so the echo is read before anything else;
        // a mismatch throws and ends the whole exchange.
        byte echo = (byte) this.port.ReadByte();
        // When the echo comes back more than 15 ms after the write, warningCountdown is set to 25.
        if (lastActivityTime + 0x0F < SessionLog.ElapsedMilliseconds())
        {
            this.warningCountdown = 0x19;
        }

        if (value != echo)
        {
            SessionLog.Log(ResourceStringTable.LoadString(-800772406) + EcuHelpers.ToHexString(echo), 0);
            throw new Exception(ResourceStringTable.LoadString(-800772394));
        }
    }

    /// <summary>
    ///   Receives the response from ECU
    /// </summary>
    /// <returns>Response by the ECU</returns>
    private byte[] ReceiveBlock()
    {
        // Each received byte except the end byte is acknowledged with its complement, and
        // lastActivityTime is refreshed so the next send keeps the inter-byte gap.
        var length = (byte) this.port.ReadByte();
        lastActivityTime = SessionLog.ElapsedMilliseconds();
        SendByte(Complement(length));
        if (length > 0xf)
        {
            SessionLog.Log(ResourceStringTable.LoadString(-800776057) + EcuHelpers.ToHexString(length) + ResourceStringTable.LoadString(-800772571), 1);
            throw new Exception(ResourceStringTable.LoadString(-800776002) + EcuHelpers.ToHexString(length) + ResourceStringTable.LoadString(-800772571));
        }

        // The array holds one byte less than the length because the counter is not stored. For
        // example, a length of 4 is followed by the counter, two bytes and 0x03, giving the block
        // 4, b1, b2.
        byte[] block = new byte[length - 1];
        block[0] = length;
        length -= 2;
        // The counter is checked against blockCounter further down, but a mismatch is only logged.
        byte counter = (byte) this.port.ReadByte();
        lastActivityTime = SessionLog.ElapsedMilliseconds();

        SendByte(Complement(counter));
        for (int i = 0; i < length; i++)
        {
            block[i + 1] = (byte) this.port.ReadByte();
            lastActivityTime = SessionLog.ElapsedMilliseconds();

            SendByte(Complement(block[i + 1]));
        }

        // The end byte is read but not acknowledged, which matches how SendTelegram sends its own
        // end byte.
        byte end = (byte) this.port.ReadByte();
        lastActivityTime = SessionLog.ElapsedMilliseconds();

        lastActivityTime = SessionLog.ElapsedMilliseconds();
        SessionLog.Log(ResourceStringTable.LoadString(-800772358) + EcuHelpers.ToHexString(block), 0);
        // After a send, blockCounter is one past the counter this side used, which is exactly the
        // counter the ECU should answer with.
        if (this.blockCounter != counter)
        {
            SessionLog.Log(ResourceStringTable.LoadString(-800775970) + EcuHelpers.ToHexString(this.blockCounter) + ResourceStringTable.LoadString(-800775948) + EcuHelpers.ToHexString(counter) + ResourceStringTable.LoadString(-800772571), 1);
        }

        // The next block this side sends uses the ECU's counter plus one, so the count stays in
        // step even after a logged mismatch.
        counter++;
        this.blockCounter = counter;
        // A wrong end byte is thrown only after the counter has been moved on, so the counter
        // state is kept even when the block is rejected.
        if (end != 3)
        {
            SessionLog.Log(ResourceStringTable.LoadString(-800776179) + EcuHelpers.ToHexString(end) + ResourceStringTable.LoadString(-800772571), 1);
            throw new Exception(ResourceStringTable.LoadString(-800776156) + EcuHelpers.ToHexString(end) + ResourceStringTable.LoadString(-800772571));
        }

        return block;
    }

    /// <summary>
    ///   Thread for the data update
    /// </summary>
    private void PollLoop()
    {
        SessionLog.Log(ResourceStringTable.LoadString(-800778177), 1);
        // The loop checks isClosed every 50 ms. Without an open port it ends, except in
        // simulation, where no port is ever opened.
        while (!this.isClosed)
        {
            Thread.Sleep(50);
            if (this.port == null || !this.port.IsOpen)
            {
                if (!SessionLog.SimulationMode)
                {
                    SessionLog.Log(ResourceStringTable.LoadString(-800778176), 1);
                    return;
                }
            }

            // A round starts once PollPeriod has passed since LastPollTime and no exchange is
            // running; LastPollTime is set at the start, so the round's own time counts toward the
            // next period.
            if (SessionLog.ElapsedMilliseconds() > (SessionLog.LastPollTime + SessionLog.PollPeriod) && !this.isBusy)
            {
                SessionLog.LastPollTime = SessionLog.ElapsedMilliseconds();
                // With polling switched off, the round only sleeps, but LastPollTime has already
                // moved on.
                if (!SessionLog.SendPollCommands)
                {
                    Thread.Sleep(100);
                }
                else
                {
                    // Commands are read in list order, and only enabled ones are read.
                    for (int i = 0; i < this.sendQueue.Count; i++)
                    {
                        var command = this.sendQueue[i];
                        if (command.Enabled)
                        {
                            if (SessionLog.SimulationMode)
                            {
                                byte[][] samples = new byte[7][];
                                samples[0] = new byte[] {(byte) 0x04, 0x00, 0xfb, 0x00, 0x03};
                                samples[1] = new byte[] {(byte) 0x04, 0x00, 0xfb, 0x00, 0x03};
                                samples[2] = new byte[] {(byte) 0x04, 0x00, 0xfb, 0x00, 0x03};
                                samples[3] = new byte[] {(byte) 0x04, 0x00, 0xfb, 0x00, 0x03};
                                samples[4] = new byte[] {(byte) 0x04, 0x00, 0xfb, 0x00, 0x03};
                                samples[5] = new byte[] {(byte) 0x04, 0x00, 0xfb, 0x00, 0x03};
                                samples[6] = new byte[] {(byte) 0x07, 0x00, 0x5a, 0x99, 0x20, 0x03, 0x07, 0x03};

                                // A random value from 0 to 99 is the default result; it is
                                // overwritten for three-byte frames and for options with a certain
                                // prefix.
                                command.SetResult(this.random.Next(0, 100) + "");
                                // For three-byte frames the third byte picks a sample: values 1 to
                                // 5 pick samples 0 to 4, and any other value picks sample 5.
                                if (command.Frames[0].Length == 3)
                                {
                                    byte sampleKind = command.Frames[0][2];
                                    if (sampleKind == 1)
                                    {
                                        command.SetResult(this.ReadText(samples[0], command.Options, command.SkipBytes, command.MaxLength, command.Keys));
                                    }
                                    else if (sampleKind == 2)
                                    {
                                        command.SetResult(this.ReadText(samples[1], command.Options, command.SkipBytes, command.MaxLength, command.Keys));
                                    }
                                    else if (sampleKind == 3)
                                    {
                                        command.SetResult(this.ReadText(samples[2], command.Options, command.SkipBytes, command.MaxLength, command.Keys));
                                    }
                                    else if (sampleKind == 4)
                                    {
                                        command.SetResult(this.ReadText(samples[3], command.Options, command.SkipBytes, command.MaxLength, command.Keys));
                                    }
                                    else if (sampleKind == 5)
                                    {
                                        command.SetResult(this.ReadText(samples[4], command.Options, command.SkipBytes, command.MaxLength, command.Keys));
                                    }
                                    else
                                    {
                                        command.SetResult(this.ReadText(samples[5], command.Options, command.SkipBytes, command.MaxLength, command.Keys));
                                    }
                                }
                                else if (command.Options.StartsWith(ResourceStringTable.LoadString(-800777010)))
                                {
                                    command.SetResult(this.ReadText(samples[0], command.Options, command.SkipBytes, command.MaxLength, command.Keys));
                                }

                                // Each simulated command adds simulationDelay, 40 ms, so a round
                                // takes longer as more commands are enabled.
                                Thread.Sleep(this.simulationDelay);
                            }
                            else
                            {
                                // A disconnect during a read leaves the loop at once instead of
                                // finishing the round.
                                command.SetResult(this.ReadValue(command.Frames[0], command.Options, command.SkipBytes, command.MaxLength, command.Keys));
                                if (this.isClosed)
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

                    this.isUpdated = true;
                    // The round's duration is measured from LastPollTime, which was set when the
                    // round started.
                    int duration = SessionLog.ElapsedMilliseconds() - SessionLog.LastPollTime;
                    if (duration > SessionLog.MaxPollDuration)
                    {
                        SessionLog.MaxPollDuration = duration;
                    }

                    // Without adaptive polling, MaxPollDuration ends equal to this round's
                    // duration, since it is raised above and lowered here. For example, a stored
                    // 300 with a 240 ms round becomes 240, and PollPeriod follows it; with
                    // adaptive polling it only grows and PollPeriod is left alone.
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

    /// <summary>
    ///   The keep-alive thread
    /// </summary>
    private void KeepAliveLoop()
    {
        SessionLog.Log(ResourceStringTable.LoadString(-800777813), 1);
        while (!this.isClosed)
        {
            // The check runs every 10 ms and stops when the port is gone or closed, even though no
            // disconnect ran.
            Thread.Sleep(10);
            if (this.port == null || !this.port.IsOpen)
            {
                SessionLog.Log(ResourceStringTable.LoadString(-800777796), 1);
                return;
            }

            // A keep-alive block goes out only after 350 ms without any byte on the line, as every
            // send and receive refreshes lastActivityTime.
            if (SessionLog.ElapsedMilliseconds() > (lastActivityTime + this.keepAliveInterval) && !this.isBusy)
            {
                byte[] response = this.SendBlock(this.keepAliveCommand);
                // A good answer is a block of length 3 with title 9.
                if (response.Length < 2 || response[0] != 0x03 || response[1] != 9)
                {
                    SessionLog.Log(ResourceStringTable.LoadString(-800777792), 1);
                    // An empty answer after more than one earlier failure calls CloseDevice(true).
                    if (response.Length == 0 && failureCount > 1)
                    {
                        SessionLog.Log(ResourceStringTable.LoadString(-800777751), 1);
                        CloseDevice(true);
                    }
                }
            }
        }

        SessionLog.Log(ResourceStringTable.LoadString(-800777733), 1);
    }

    /// <summary>
    ///   Calculates an inversion for the byte
    /// </summary>
    /// <param name="value">Data to be calculated</param>
    /// <returns>The output</returns>
    private byte Complement(byte value)
    {
        // Subtracting from 255 flips every bit; for example, 0x0A gives 0xF5, which is the
        // acknowledgement expected for 0x0A.
        byte result = 255;
        result = (byte) (result - value);
        return result;
    }
}
