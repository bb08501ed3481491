/*
 * Runs a diagnostic session with one ECU over a serial line at 10400 baud. Each request is framed
 * with a length byte, an optional address header and an additive checksum, and the echo of every
 * byte written is checked. Connect performs the break-pulse wake-up, the init packet, the start
 * reply and the timing exchange, with retries, and then starts two threads: LiveDataLoop polls the
 * live-data commands and TesterPresentLoop sends keep-alives while the line is idle. Foreground
 * calls and both threads reach the port through Transact, which calls TakePort first and clears
 * isBusy afterwards; both threads skip their work while isBusy is set. isClosed, isBusy,
 * lastActivityTime and failureCount are shared across all of them, and setting isClosed stops both
 * threads.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.IO.Ports;
using System.Diagnostics;
using System.Globalization;
using System.Threading;

public sealed class SerialDeviceClient : SerialDevice4
{
    /// <summary>
    /// Default timings in milliseconds, used until Connect reads the ECU timing reply.
    /// interByteDelay is the minimum gap before each byte written, responseTimeout becomes the port
    /// read timeout, requestDelay is the gap before each request, pendingResponseTimeout is the
    /// read timeout while a reply is pending, and testerPresentInterval is the idle time before a
    /// keep-alive.
    /// </summary>
    private int interByteDelay = 8;
    private int responseTimeout = 50;
    private int requestDelay = 70;
    private int pendingResponseTimeout = 5000;
    private int testerPresentInterval = 800;
    /// <summary>
    /// Sent byte by byte during wake-up and followed by its checksum; Connect overwrites index 1
    /// with the device address each time it runs.
    /// </summary>
    private byte[] initPacket = new byte[] { 129, 0, 241, 129 };
    /// <summary>
    /// Request arrays start with the count of the bytes that follow. TransmitRequest sends that
    /// first byte as the format byte, adding 0x80 to it and inserting the two address bytes when
    /// shortHeader is false.
    /// </summary>
    private byte[] testerPresentRequest = new byte[] { 1, 62 };
    /// <summary>
    /// True selects the header without address bytes. Connect clears it for the wake-up and
    /// identification exchange and sets it from the key byte only after the session's first 5 s.
    /// </summary>
    private bool shortHeader = true;
    /// <summary>
    /// Used by ReadRecords in simulation. ClearFaults replaces it with a reply whose count byte at
    /// index 2 is 0, so later reads return an empty list.
    /// </summary>
    private byte[] simulatedDtcResponse = new byte[] { 0x05, 0x58, 0x03, 0x07, 0x04, 0x38, 0x15, 0x55, 0x32, 0x02, 0x35, 0x30, 0xA1 };
    private byte[] readDtcRequest = new byte[] { 0x04, 0x18, 0x00, 0xFF, 0x00 };//Scan only DTCs
    private byte[] clearDtcRequest = new byte[] { 0x03, 0x14, 0xFF, 0x00 };//Clear DTCs

    /// <summary>
    /// identification is stored as receiveQueue and read once during Connect; liveData is stored as
    /// sendQueue and polled by LiveDataLoop. Only the list references are kept, so later changes
    /// made by the caller are seen here.
    /// </summary>
    public SerialDeviceClient(byte address, List<DeviceCommand> identification, List<DeviceCommand> liveData)
    {
        this.address = address;
        sendQueue = liveData;
        receiveQueue = identification;
    }

    /// <summary>
    /// With probeOnly set, Connect makes a single wake-up attempt, reads the identification
    /// commands and closes again without starting threads. Any exception inside the outer try ends
    /// in the catch at the bottom, which logs it, sets failureReason for cancel or connection
    /// failure, and calls CloseDevice.
    /// </summary>
    public override void Connect(WarningDialog dialog, bool probeOnly)
    {
        try
        {
            initPacket[1] = address;
            failureCount = 0;
            // Reset some global flags
            int sessionEnd = 0;
            byte keyByte = 0xEF;
            // Requests during wake-up and identification use the long header with address bytes.
            shortHeader = false;
            int index;

            if (!probeOnly)
            {
                // Five 100 ms pauses, about 0.5 s, that Escape can cancel before anything is sent.
                for (index = 0; index < 5; index++)
                {
                    if (dialog != null && dialog.IsEscapePressed()) throw new Exception(ResourceStringTable.LoadString(-800759542));
                    Thread.Sleep(100);
                }
            }

            if (SessionLog.SimulationMode)
            {
                // Replies are indexed by position in receiveQueue, so this path expects at most
                // eight identification commands.
                byte[][] simulated = new byte[][]{
                    new byte[]{0x07, 0x5A, 0x97, 0xFD, 0x86, 0x15, 0x01, 0x6E},
                    new byte[]{0x0D, 0x5A, 0x91, 0x35, 0x35, 0x31, 0x38, 0x38, 0x32, 0x31, 0x34, 0x20, 0x20, 0x20},
                    new byte[]{0x0D, 0x5A, 0x92, 0x30, 0x32, 0x38, 0x31, 0x30, 0x31, 0x31, 0x34, 0x32, 0x31, 0x20},
                    new byte[]{0x03, 0x5A, 0x93, 0x00},
                    new byte[]{0x0D, 0x5A, 0x94, 0x31, 0x30, 0x33, 0x37, 0x33, 0x36, 0x37, 0x37, 0x39, 0x30, 0x20},
                    new byte[]{0x04, 0x5A, 0x95, 0xA0, 0x44},
                    new byte[]{0x06, 0x5A, 0x99, 0x20, 0x03, 0x07, 0x13},
                    new byte[]{0x06, 0x5A, 0x99, 0x20, 0x03, 0x07, 0x13},
                };
                Thread.Sleep(2000);
                SessionLog.Log(ResourceStringTable.LoadString(-800759548), 1);
                for (index = 0; index < receiveQueue.Count; index++)
                {
                    DeviceCommand command = receiveQueue[index];
                    string value;
                    value = ExtractValue(simulated[index], command.Options, command.SkipBytes, command.MaxLength, command.Keys);
                    command.SetResult(value);
                    // A command whose ResultCode is 1770 stores its value in ecuCode, which is
                    // later compared to select the header format.
                    if (command.ResultCode == 1770) ecuCode = value;
                }
                // isClosed must be false before the thread starts, or LiveDataLoop would leave its
                // loop at once.
                isClosed = false;
                isConnected = true;
                Thread pollThread = new Thread(LiveDataLoop);
                pollThread.Priority = ThreadPriority.Highest;
                // The simulated connect ends here as a success, with the polling thread running.
                pollThread.Start(); OnConnected();
                return;
            }
            try
            {
                // 10400 baud, 8 data bits, no parity, one stop bit, on the port named by
                // AppSettings.
                port = new SerialPort(AppSettings.DeviceName(), 10400, Parity.None, 8, StopBits.One);
                port.WriteBufferSize = 2;
                port.ReceivedBytesThreshold = 1000;
                port.Handshake = Handshake.None;
                port.Open();
                SessionLog.Log(ResourceStringTable.LoadString(-800758841), 1);
            }
            catch (Exception openError)
            {
                // The caught message is logged and kept in failureReason. The rethrown text is one
                // of those the outer catch compares, which makes it call CloseDevice(false).
                failureReason = openError.Message;
                SessionLog.Log(openError.Message, 1);
                throw new Exception(ResourceStringTable.LoadString(-800758671));
            }

            if (dialog != null && dialog.IsEscapePressed()) throw new Exception(ResourceStringTable.LoadString(-800759542));

            // Up to three wake-up attempts, or one when probing, with a 5 s pause between them.
            int attempts = 3;
            if (probeOnly) attempts = 1;
            while (attempts > 0)
            {
                try
                {
                    long start = 0L;
                    //Clear in and out buffers
                    SessionLog.Log(ResourceStringTable.LoadString(-800772528), 1);//TxD line direct control (BreakState) is used because PC cannot set required 5baud speed. This greatly belays initialization as it is safer to be 100% sure there is no communication in progress
                    // A 1 ms read timeout keeps the ReadExisting call below from waiting.
                    port.ReadTimeout = 1;
                    start = SessionLog.Stopwatch.ElapsedTicks;
                    // Times are measured from start with the high-resolution stopwatch. TxD is
                    // held low until 24.5 ms and high until 49.5 ms, and the first init byte goes
                    // out after that. Sleep covers the first 10 ms and a busy spin covers the
                    // rest, because Thread.Sleep granularity is coarser than the edge timing
                    // needs.
                    port.BreakState = true; //TxD LOW
                    while (SessionLog.Stopwatch.ElapsedTicks < start + 0.01 * Stopwatch.Frequency) Thread.Sleep(1);
                    do { } while (SessionLog.Stopwatch.ElapsedTicks < start + 0.0245 * Stopwatch.Frequency);
                    port.BreakState = false; //TxD HIGH
                    while (SessionLog.Stopwatch.ElapsedTicks < start + 0.0300 * Stopwatch.Frequency) Thread.Sleep(1);
                    try { port.ReadExisting(); }//Just to be safe - there should not be any left data if there is any error in clearing out TxD line
                    catch (Exception) { }

                    //Set highest possible timeout threshold
                    port.ReadTimeout = 1000;
                    //For init packet the wait time is long. First, application control program needs time to react on UART events, but on other hand, programmed ECU unit could be hanging or busy, so it is better to set timeout long enough

                    do { } while (SessionLog.Stopwatch.ElapsedTicks < start + 0.0495 * Stopwatch.Frequency);

                    //5baud init packet with checksum
                    port.Write(initPacket, 0, 1);//Send without port buffering, UART shift register only
                    SessionLog.Log(ResourceStringTable.LoadString(-800772419) + EcuHelpers.ToHexString(initPacket[0]), 0);

                    // The first byte written comes back as an echo. This read also marks the start
                    // of the session, and sessionEnd is set 5 s later for the header switch at the
                    // end of Connect.
                    byte echo = (byte)port.ReadByte();
                    lastActivityTime = SessionLog.ElapsedMilliseconds();
                    sessionEnd = lastActivityTime + 5000;

                    //Check fo valid keyword protocol initialization echo from ECU
                    if (initPacket[0] != echo) throw new Exception(ResourceStringTable.LoadString(-800772487));

                    //check all of echoed packet bytes
                    for (int packetIndex = 1; packetIndex < initPacket.Length; packetIndex++) WriteByteWithEcho(initPacket[packetIndex]);

                    //Read what comes after init packet
                    byte checksum = Checksum(initPacket); WriteByteWithEcho(checksum);//Checksum
                    // ReadMessage drops any address bytes, so reply[1] is the first byte after the
                    // header in either format, and reply[2] is the byte after it.
                    byte[] reply = ReadMessage(); //Start Communication
                    if (reply.Length < 4 || reply[1] != 0xC1) //Not valid StartComms packet
                    {
                        SessionLog.Log(ResourceStringTable.LoadString(-800772220), 1);
                        throw new Exception(ResourceStringTable.LoadString(-800772166));
                    }
                    // Kept for the header choice after the first 5 s: 0xEF gives the short header,
                    // 0xE9 gives the long one, and any other value leaves shortHeader false and is
                    // logged.
                    keyByte = reply[2];

                    //---Optional check for timings------
                    //Read ECU short timings map (Length is uint8 here)
                    port.ReadTimeout = 100;//For that, the 47 reply must be fast
                    // Transact turns any exception into an empty array, so a failed timing request
                    // only logs and keeps the default timings. It does not restart the wake-up,
                    // but it does count toward failureCount.
                    reply = Transact(new byte[]{0x02, 0x83, 0x02});//Request ECU specific timings
                    if (reply.Length < 8) SessionLog.Log(ResourceStringTable.LoadString(-800772135), 1);
                    else
                    {
                        //Calculate byte send time at new baudrate
                        interByteDelay = reply[7] / 2 + 3;
                        // Calculate optimal timeout for response waiting
                        responseTimeout = reply[4] * 25 + 20;
                        // Wait this time before sending next request
                        requestDelay = reply[5] / 2 + 3;
                        // Pause between different Mode requests
                        testerPresentInterval = reply[6] * 80; // 12345/2 max
                        // Example: reply bytes 4 to 7 of 2, 20, 60, 20 give responseTimeout 70,
                        // requestDelay 13, testerPresentInterval 4800 (cut to 4000 below),
                        // pendingResponseTimeout 15000 and interByteDelay 13. Only
                        // testerPresentInterval is capped; pendingResponseTimeout can reach
                        // 255*250 = 63750 ms.
                        pendingResponseTimeout = reply[6] * 250; // 30000/2 max
                        //Cut timings if they are out of decent range
                        if (testerPresentInterval > 4000) testerPresentInterval = 4000;
                        // From here each port read waits up to responseTimeout.
                        port.ReadTimeout = responseTimeout;
                    }
                    // The retry loop is left only after both the start reply and the timing
                    // exchange have run.
                    break;
                }
                catch (Exception)
                {
                    // Releases the line in case the failure happened while it was held low.
                    port.BreakState = false;//Reenabling UART
                    attempts--;
                    // After the last attempt this specific message is thrown; the outer catch
                    // compares message text to choose failureReason and the argument passed to CloseDevice, so
                    // the text must match exactly.
                    if (attempts == 0) throw new Exception(ResourceStringTable.LoadString(-800737999));//If we have latest trie without success, stop up program execution
                    // Escape is checked between attempts, before the 5 s pause.
                    if (dialog != null && dialog.IsEscapePressed()) throw new Exception(ResourceStringTable.LoadString(-800759542));
                    Thread.Sleep(5000);
                }
            }

            //Everything ok now, lets' do some useful work
            SessionLog.Log(ResourceStringTable.LoadString(-800758391), 1);
            if (dialog != null && dialog.IsEscapePressed()) throw new Exception(ResourceStringTable.LoadString(-800759542));

            if (!probeOnly)
            {
                // isClosed is cleared before the worker threads start, because both loops exit
                // as soon as it is true.
                Thread keepAliveThread = new Thread(TesterPresentLoop);
                keepAliveThread.Priority = ThreadPriority.Highest;
                isClosed = false;
                keepAliveThread.Start();// Start tester present sender
                Thread pollThread = new Thread(LiveDataLoop);
                pollThread.Priority = ThreadPriority.Highest;
                pollThread.Start();
                // Gives the threads a moment to start before the identification reads below share
                // the port with them through Transact.
                Thread.Sleep(100);
            }
            // Each identification command sends its first frame through ReadValue. A failed
            // transaction still produces an empty string, which is passed to SetResult.
            for (int commandIndex = 0; commandIndex < receiveQueue.Count; commandIndex++)
            {
                DeviceCommand command = receiveQueue[commandIndex];
                string value;
                value = ReadValue(command.Frames[0], command.Options, command.SkipBytes, command.MaxLength, command.Keys);
                command.SetResult(value);
                if (command.ResultCode == 1770) { ecuCode = value; SessionLog.Log(ResourceStringTable.LoadString(-800758380) + value, 2); }
            }
            if (probeOnly)
            {
                // A probe ends here, closing with false before isConnected is ever set.
                CloseDevice(false);
                return;
            }
            isConnected = true; OnConnected();

            //Check ECU protocol break speed
            while ((sessionEnd > SessionLog.ElapsedMilliseconds() || isBusy) && !isClosed) Thread.Sleep(10);//Wait until requested timeout interval ended
            // Reaching this with isClosed false means sessionEnd passed while the port was idle. A
            // Disconnect during the wait sets isClosed and skips the header change.
            if (!isClosed)//If command was not breaking auto update
            {
                // A particular ecuCode value forces key byte 0xE9, which selects the long header
                // with address bytes.
                if (ecuCode == ResourceStringTable.LoadString(-800772108)) keyByte = 0xE9;
                if (keyByte == 0xEF) shortHeader = true;
                else if (keyByte == 0xE9) shortHeader = false;
                else SessionLog.Log(ResourceStringTable.LoadString(-800772327), 1);
            }
        }
        catch (Exception error)
        {
            // Only the cancel and connection-failure messages get their own failureReason; other
            // errors keep whatever failureReason was set before, such as the port-open error.
            if (error.Message == ResourceStringTable.LoadString(-800759542)) failureReason = ResourceStringTable.LoadString(-800758343);
            if (error.Message == ResourceStringTable.LoadString(-800737999)) failureReason = ResourceStringTable.LoadString(-800772763);
            SessionLog.Log(error.Message, 2);
            SessionLog.Log(ResourceStringTable.LoadString(-800758321), 1);
            // CloseDevice gets false for cancel, port-open failure and connection failure, and true for any
            // other error.
            CloseDevice(error.Message != ResourceStringTable.LoadString(-800737999) && error.Message != ResourceStringTable.LoadString(-800758671) && error.Message != ResourceStringTable.LoadString(-800759542));
        }
    }

    /// <summary>
    /// showReason only adds text to the log line. force matters in simulation: without it the
    /// method returns after logging and leaves the session open.
    /// </summary>
    public override void Disconnect(bool showReason, bool force)
    {
        // Once isClosed is set the session is already closed, so a second call does nothing.
        if (isClosed) return;
        SessionLog.Log(ResourceStringTable.LoadString(-800758319) + (showReason ? ResourceStringTable.LoadString(-800758300) : string.Empty), 1);
        if (SessionLog.SimulationMode && !force) return;
        // Setting isClosed first makes both worker loops exit; the 500 ms sleep gives them time
        // to leave before the port is closed under them.
        isClosed = true;
        isConnected = false;
        Thread.Sleep(500);
        // The port is closed only if it is open, and errors while closing are logged.
        // OnDisconnected runs in every case that gets past the simulation check.
        if (port != null)
        {
            if (port.IsOpen)
            {
                try { port.Close(); SessionLog.Log(ResourceStringTable.LoadString(-800758524), 1); }
                catch (Exception closeError) { SessionLog.Log(ResourceStringTable.LoadString(-800758482) + closeError.Message, 1); }
                SessionLog.Log(ResourceStringTable.LoadString(-800758439), 1);
                SessionLog.Log(ResourceStringTable.LoadString(-800756651), 1);
            }
        }
        OnDisconnected(force);
    }

    /// <summary>
    /// Returns null, not an empty list, when the reply is shorter than 3 bytes, which includes a
    /// failed transaction. Byte 2 is the item count, and each item is 3 bytes starting at index 3:
    /// two code bytes and a status byte. The loop stops at the count or when a full item no longer
    /// fits, so a short reply yields fewer records than the count says.
    /// </summary>
    public override List<PageRecord> ReadRecords()
    {
        List<PageRecord> records = new List<PageRecord>();
        byte[] response;
        if (SessionLog.SimulationMode) response = simulatedDtcResponse;
        else response = Transact(readDtcRequest);
        if (response.Length < 3) { SessionLog.Log(ResourceStringTable.LoadString(-800758411), 1); return null; }
        int itemCount = response[2];
        for (int src = 3, dstItem = 0; src < response.Length - 2 && dstItem < itemCount; src += 3, dstItem++)
        {
            PageRecord record = new PageRecord(); // Current DTC
            // Label is the hex of the two raw code bytes, with occurrences of the resource string
            // -800756651 removed.
            record.Label = EcuHelpers.ToHexString(new byte[] { response[src], response[src + 1] }).Replace(ResourceStringTable.LoadString(-800756651), string.Empty);

            record.Kind = response[src + 2];
            record.Remark = GetSymptomText(record.Kind);
            record.Code = GetStorageText(record.Kind);
            record.Comment = GetLampText(record.Kind);
            string prefix = string.Empty;
            // The top two bits of the first code byte pick one of four prefixes, and Note uses the
            // low six bits. Example: code bytes 0x47 0x10 have top bits 0x40, which selects the
            // second prefix followed by the hex of 0x07 0x10, while Label keeps 0x47 0x10.
            if ((response[src] & 0xC0) == 0) prefix = ResourceStringTable.LoadString(-800758111);
            else if ((response[src] & 0xC0) == 64) prefix = ResourceStringTable.LoadString(-800758087);
            else if ((response[src] & 0xC0) == 128) prefix = ResourceStringTable.LoadString(-800758095);
            else if ((response[src] & 0xC0) == 192) prefix = ResourceStringTable.LoadString(-800758071);
            record.Note = prefix + EcuHelpers.ToHexString(new byte[] { (byte)(response[src] & 0x3F), response[src + 1] }).Replace(ResourceStringTable.LoadString(-800756651), string.Empty);
            // Tag gets up to three parts, from the same bit tests as the three text helpers but
            // with other resource keys, and += appends to whatever Tag already holds. Example:
            // status 0xA2 takes the bit-1 branch, the 0x20 storage branch and the lamp-set branch.
            if ((record.Kind & 0x08) != 0) record.Tag += ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777866)) + ResourceStringTable.LoadString(-800756651);
            else if ((record.Kind & 0x04) != 0) record.Tag += ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777599)) + ResourceStringTable.LoadString(-800756651);
            else if ((record.Kind & 0x02) != 0) record.Tag += ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777572)) + ResourceStringTable.LoadString(-800756651);
            else if ((record.Kind & 0x01) != 0) record.Tag += ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777577)) + ResourceStringTable.LoadString(-800756651);
            if ((record.Kind & 0x60) == 0x00) record.Tag += ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777566)) + ResourceStringTable.LoadString(-800756651);
            else if ((record.Kind & 0x60) == 0x20) record.Tag += ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777539)) + ResourceStringTable.LoadString(-800756651);
            else if ((record.Kind & 0x60) == 0x40) record.Tag += ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800758079)) + ResourceStringTable.LoadString(-800756651);
            else if ((record.Kind & 0x60) == 0x60) record.Tag += ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800758052)) + ResourceStringTable.LoadString(-800756651);
            if ((record.Kind & 0x80) == 0x00) record.Tag += ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800758057)) + ResourceStringTable.LoadString(-800756651);
            else record.Tag += ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800758046)) + ResourceStringTable.LoadString(-800756651);

            records.Add(record);
        }
        return records;
    }

    /// <summary>
    /// Tests bits 3, 2, 1 and 0 in that order and returns the text for the highest set bit, or
    /// empty when none is set. For example, 0x06 gives the bit-2 text.
    /// </summary>
    private string GetSymptomText(byte status)
    {
        string text = string.Empty;
        if ((status & 0x08) != 0) text = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777528));
        else if ((status & 0x04) != 0) text = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777533));
        else if ((status & 0x02) != 0) text = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777506));
        else if ((status & 0x01) != 0) text = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777495));
        return text;
    }

    /// <summary>
    /// Bits 5 and 6 form a two-bit field, so exactly one of the four branches always matches.
    /// </summary>
    private string GetStorageText(byte status)
    {
        string text = string.Empty;
        if ((status & 0x60) == 0x00) text = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777500));
        else if ((status & 0x60) == 0x20) text = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777473));
        else if ((status & 0x60) == 0x40) text = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800758209));
        else if ((status & 0x60) == 0x60) text = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777718));
        return text;
    }

    /// <summary>
    /// Only bit 7 is tested; when it is clear, the text stays empty.
    /// </summary>
    private string GetLampText(byte status)
    {
        string text = string.Empty;
        if ((status & 0x80) != 0) text = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800758203));
        return text;
    }

    /// <summary>
    /// A failed or unexpected reply is only logged, so callers get no error signal.
    /// </summary>
    public override void ClearFaults()
    {
        if (SessionLog.SimulationMode) { simulatedDtcResponse = new byte[] { 0x02, 0x58, 0x00, 0x5A }; return; } // Simulate no faults
        byte[] response = Transact(clearDtcRequest);
        if (response.Length < 3 || response[1] != 0x54) SessionLog.Log(ResourceStringTable.LoadString(-800758192), 1);
    }

    /// <summary>
    /// Checks run in this order: simulation, then the logging-settings check, then the option
    /// strings. The first option selects ExecuteSelfTest, the second selects ExecuteSecondFrame,
    /// and anything else goes to ExecuteRoutine. Contains is a substring test, so an options string
    /// holding both options goes to the self test.
    /// </summary>
    protected override void Send(DeviceCommand command)
    {
        if (SessionLog.SimulationMode)
        {
            // Simulation reports after a fixed 3 s without touching the port.
            Thread.Sleep(3000);
            if (command.Options.Contains(ResourceStringTable.LoadString(-800757880)))//Reset ECU
            {
                ReportResult(true, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757885)), ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757858)) + ResourceStringTable.LoadString(-800757847));
                return;
            }
            ReportResult(false, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757885)), string.Empty);
            return;
        }
        // When these two SessionLog settings differ, the command is refused with a failure report
        // and nothing is sent.
        if (SessionLog.LogBufferingEnabled != SessionLog.WriteLogFile)
        {
            ReportResult(false, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757775)), ResourceStringTable.LoadString(-800777206));
            return;
        }
        if (command.Options.Contains(ResourceStringTable.LoadString(-800757880)))
        {
            ExecuteSelfTest(command);
        }
        else if (command.Options.Contains(ResourceStringTable.LoadString(-800757853)))
        {
            ExecuteSecondFrame(command);
        }
        else ExecuteRoutine(command);
    }

    /// <summary>
    /// Sends the first frame and handles three outcomes: a pending reply, a negative or empty
    /// reply, or a positive reply followed by optional extra frames. delay is 2000 ms unless an
    /// option lowers it to 500 or 1000, and the replies to the extra frames are not checked.
    /// </summary>
    private void ExecuteRoutine(DeviceCommand command)
    {
        byte[] response = Transact(command.Frames[0]);
        int delay = 2000;

        if (command.Options.Contains(ResourceStringTable.LoadString(-800757835))) delay = 500;
        else if (command.Options.Contains(ResourceStringTable.LoadString(-800757822))) delay = 1000;
        // Negative response 0x7F with code 0x78 means the ECU needs more time; further frames are
        // read with the longer pending timeout until a different reply arrives. A read that fails
        // or a final negative reply reports the routine as failed.
        if (response.Length > 3 && response[1] == 0x7F && response[3] == 0x78)
        {
            // Wait for next packet
            TakePort();
            // The port is taken directly because the pending reads below bypass Transact; the
            // finally further down clears isBusy again.
            port.ReadTimeout = pendingResponseTimeout;
            try
            {
                SessionLog.Log(ResourceStringTable.LoadString(-800772298), 1);
                while (response.Length > 2 && response[1] == 0x7F && response[3] == 0x78) response = ReadMessage();
            }
            catch (Exception) { response = new byte[0]; }
            // After the wait, a keep-alive is sent with TransmitRequest rather than Transact,
            // since the port is already held, and its failure is ignored. The finally restores
            // responseTimeout and clears isBusy in every case.
            if (response.Length > 2 && response[1] == 0x7B) SessionLog.Log(ResourceStringTable.LoadString(-800772265), 1);//Impossible command in current state
            //Need to resend 3E to maintain connection
            try { TransmitRequest(testerPresentRequest); } catch (Exception) { } finally { port.ReadTimeout = responseTimeout; isBusy = false; }
            // An empty response means a read failed or timed out; a remaining 0x7F is a final
            // negative reply.
            if (response.Length < 2 || response[1] == 0x7F) { ReportResult(false, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757775)), string.Empty); return; }
        }
        else
        {
            if (response.Length == 0 || (response.Length > 1 && response[1] == 0x7F))
            {
                string reason = string.Empty;
                // Two codes in byte 3 pick a specific reason text; other negative replies report
                // an empty reason.
                if (response.Length > 3 && response[3] == 0x22) reason = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757781));
                else if (response.Length > 3 && response[3] == 0x11) reason = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757786));
                ReportResult(false, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757775)), reason);
                return;
            }
            if (command.Options.Contains(ResourceStringTable.LoadString(-800777186)))//Wait until init completes ot time out
            {
                int remaining = 60;
                // Polls up to 60 times every 500 ms (about 30 s) for YesPressed; when the
                // other option is missing it waits a fixed 10 s and remaining stays at 60, so that
                // case always counts as done.
                if (command.Options.Contains(ResourceStringTable.LoadString(-800777171))) { for (; remaining > 0 && !SessionLog.YesPressed; remaining--) Thread.Sleep(500); }
                else Thread.Sleep(10000);
                string status = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757775)), detail = string.Empty;
                // Frames[1] is read with a fixed options string, not the command's own options.
                if (remaining > 0) { status = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757885)); detail = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757858)) + ReadValue(command.Frames[1], ResourceStringTable.LoadString(-800756291), command.SkipBytes, command.MaxLength, command.Keys); }
                ReportResult(false, status, detail);
                return;
            }
            // With more than two frames, each later frame is sent after delay, and a failed one
            // only adds to failureCount.
            if (command.Frames.Length > 2)
            {
                for (int frame = 1; frame < command.Frames.Length; frame++)
                {
                    Thread.Sleep(delay);
                    Transact(command.Frames[frame]);
                }
            }
            else if (command.Frames.Length == 2)
            {
                // With exactly two frames, the pause grows to four times delay when delay exceeds
                // 1000, which gives 2000 + 6000 = 8000 ms with the default. A single frame waits
                // five times delay, 10 s by default, or just delay when it is 500 or 1000.
                for (int frame = 1; frame < command.Frames.Length; frame++)
                {
                    Thread.Sleep(delay);
                    if (delay > 1000) Thread.Sleep(3 * delay);
                    Transact(command.Frames[frame]);
                }
            }
            else { Thread.Sleep(delay); if (delay > 1000) Thread.Sleep(4 * delay); }
        }
        // Reached after a pending reply resolved positively, or after the positive-reply branch
        // finishes.
        ReportResult(false, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757885)), string.Empty);//all success
    }

    /// <summary>
    /// Sends the first frame without examining its reply, then polls every 500 ms with a three-byte
    /// result request built from that frame's third byte. Polling continues while the reply is 0x7F
    /// 0x33 with code 0x21 or 0x23, at most 1800 times, and stops on any other reply, including an
    /// empty one from a failed transaction.
    /// </summary>
    private void ExecuteSelfTest(DeviceCommand command)
    {
        byte[] response = Transact(command.Frames[0]);
        byte[] resultRequest = new byte[3] {2, 0x33, command.Frames[0][2]};
        int remaining = 1800; // 1800*500ms = 15m.
        for (bool waiting = true; remaining > 0 && waiting; remaining--)
        {
            Thread.Sleep(500);
            SessionLog.Log(ResourceStringTable.LoadString(-800758004), 1);
            response = Transact(resultRequest);
            if (response.Length <= 3 || response[1] != 0x7F || response[2] != 0x33 || (response[3] != 0x21 && response[3] != 0x23)) waiting = false;
        }

        // This default result remains unless the final reply has more than 3 bytes and byte 1
        // equal to 0x73.
        string result = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757972));
        if (response.Length > 3)
        {
            if (response[1] == 0x73)
            {
                // Each key is two hex digits of mask, two hex digits of expected value, then the
                // result text, so it must be at least four hex characters long. The first key with
                // (value & mask) == expected wins, and the last key is used when none match.
                // Example: with byte 3 = 0x21, key "0F01abc" matches because 0x21 & 0x0F = 0x01,
                // giving "abc". Without keys, up to three bytes from index 3 are shown in hex.
                if (command.Keys.Length > 0)
                {
                    byte mask = 0, expected = 0, value = response[3];
                    int keyIndex;
                    result = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757858)) + ResourceStringTable.LoadString(-800756651) + EcuHelpers.ToHexString(response[3]);
                    for (keyIndex = 0; keyIndex < command.Keys.Length; keyIndex++)
                    {
                        mask = byte.Parse(command.Keys[keyIndex].Substring(0, 2), NumberStyles.HexNumber);
                        expected = byte.Parse(command.Keys[keyIndex].Substring(2, 2), NumberStyles.HexNumber);
                        if ((value & mask) == expected || keyIndex == command.Keys.Length - 1) { result = command.Keys[keyIndex].Substring(4); break; }
                    }
                }
                else if (response.Length == 4) result = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757858)) + ResourceStringTable.LoadString(-800756651) + EcuHelpers.ToHexString(response[3]);
                else if (response.Length == 5) result = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757858)) + ResourceStringTable.LoadString(-800756651) + EcuHelpers.ToHexString(response[3]) + ResourceStringTable.LoadString(-800756651) + EcuHelpers.ToHexString(response[4]);
                else if (response.Length > 5) result = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757858)) + ResourceStringTable.LoadString(-800756651) + EcuHelpers.ToHexString(response[3]) + ResourceStringTable.LoadString(-800756651) + EcuHelpers.ToHexString(response[4]) + ResourceStringTable.LoadString(-800756651) + EcuHelpers.ToHexString(response[5]);
            }
        }
        ReportResult(true, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757885)), result);//Return
    }

    /// <summary>
    /// Sends only Frames[1], so Frames must hold at least two entries, and Frames[0] is not sent
    /// here. Success is reported after a fixed 2 s pause.
    /// </summary>
    private void ExecuteSecondFrame(DeviceCommand command)
    {
        byte[] response = Transact(command.Frames[1]);
        // && binds tighter than ||, so this reads as: empty, or longer than 1 with a negative
        // reply.
        if (response.Length == 0 || response.Length > 1 && response[1] == 0x7F)
        {
            string reason = string.Empty;
            if (response.Length > 3 && response[3] == 0x22) reason = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757781));
            else if (response.Length > 3 && response[3] == 0x11) reason = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757786));
            ReportResult(false, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757775)), reason);
            return;
        }
        Thread.Sleep(2000);

        ReportResult(false, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757885)), string.Empty);//all success
    }

    /// <summary>
    /// Repeats the request up to three more times while the reply is 0x7F with code 0x21 in byte 3,
    /// so there are at most four transactions, and the last reply goes to ExtractValue whatever it
    /// is. An empty reply fails the length test, so a failed transaction is not repeated.
    /// </summary>
    public override string ReadValue(byte[] request, string options, int skipBytes, int maxLength, string[] keys)
    {
        byte[] response = Transact(request);
        if (response.Length > 3) { if (response[1] == 0x7F && response[3] == 0x21) response = Transact(request); }
        if (response.Length > 3 && response[1] == 0x7F && response[3] == 0x21) response = Transact(request);
        if (response.Length > 3 && response[1] == 0x7F && response[3] == 0x21) response = Transact(request);
        return ExtractValue(response, options, skipBytes, maxLength, keys);
    }

    /// <summary>
    /// Called from Transact after TakePort, and from ExecuteRoutine while it holds the port.
    /// Exceptions from the writes or from ReadMessage pass to the caller.
    /// </summary>
    private byte[] TransmitRequest(byte[] request)
    {
        // Wait until the minimum interval has passed, before continuing - this starts from a point in time after our last receive/transmit.
        while (SessionLog.ElapsedMilliseconds() < lastActivityTime + requestDelay) Thread.Sleep(1);

        // Build up the command to transmit; start by sending the message key, if it's not the
        // default message key.

        // Now send the message, and calculate the checksum as we go.
        byte checksum = 0; byte format = request[0]; if (!shortHeader) format |= 0x80;
        // Example: request {1, 0x3E} with the short header sends 0x01 0x3E 0x3F. With the long
        // header and address 0x10 it sends 0x81 0x10 0xF1 0x3E, then checksum 448 mod 256 = 0xC0.
        WriteByteWithEcho(format); checksum += format;
        if (!shortHeader)
        {
            WriteByteWithEcho(address); checksum += address;
            WriteByteWithEcho(0xF1); checksum += 0xF1;
        }
        for (int byteIndex = 1; byteIndex < request.Length; byteIndex++) { WriteByteWithEcho(request[byteIndex]); checksum += request[byteIndex]; }
        WriteByteWithEcho(checksum);
        return ReadMessage();
    }

    /// <summary>
    /// Any exception becomes an empty array, so callers test Length instead of catching. A success
    /// resets failureCount to 0. Once isClosed is set, failures are neither logged nor counted.
    /// </summary>
    private byte[] Transact(byte[] request)
    {
        try
        {
            TakePort();
            byte[] response = TransmitRequest(request);
            isBusy = false;
            failureCount = 0;
            return response;
        }
        catch (Exception error)
        {
            if (!isClosed)
            {
                SessionLog.Log(error.Message + ResourceStringTable.LoadString(-800778020), 1);
                // After three failed transactions in a row the session is dropped through
                // CloseDevice(true); any success resets the count to 0.
                if (failureCount > 2) { isBusy = false; SessionLog.Log(ResourceStringTable.LoadString(-800778026), 1); CloseDevice(true); }
                // The increment follows the check, so the check sees the number of earlier
                // failures in a row.
                failureCount++;
            }
            isBusy = false;
            return new byte[0];
        }
    }

    /// <summary>
    /// Sum of all bytes, wrapping modulo 256. For example, 129, 0x10, 241, 129 sums to 515, giving
    /// 3.
    /// </summary>
    private byte Checksum(byte[] data)
    {
        byte sum = 0;
        for (int index = 0; index < data.Length; index++) sum += data[index];
        return sum;
    }

    /// <summary>
    /// skipBytes counts data bytes after the length and service bytes. Returns empty when nothing
    /// is left after skipping or when byte 1 is 0x7F; otherwise it copies at most maxLength bytes
    /// and passes them to DecodeValue. Example: a 6-byte reply with skipBytes 1 and maxLength 2
    /// skips 3 bytes, leaves 3, cuts them to 2, and decodes bytes 3 and 4.
    /// </summary>
    public string ExtractValue(byte[] response, string options, int skipBytes, int maxLength, string[] keys)
    {
        string value = string.Empty;
        skipBytes += 2; //add header to value

        if (response.Length <= skipBytes) return value; //exit if more than buffer
        //Exit if negative response
        if (response[1] == 0x7F) return value;
        // Length of element
        int length = response.Length - skipBytes;
        if (maxLength < length) length = maxLength;

        byte[] data = new byte[length];
        for (int index = 0; index < data.Length; index++) data[index] = response[index + skipBytes];

        value = this.DecodeValue(data, options, keys);

        return value;
    }

    /// <summary>
    /// The line echoes every byte written, so each write is followed by reading one byte back, and
    /// a mismatch throws. Before writing, the method busy-waits until interByteDelay ms after
    /// lastActivityTime, which moves forward with each write and each completed message read. A
    /// ReadByte timeout throws TimeoutException.
    /// </summary>
    private void WriteByteWithEcho(byte value)
    {
        do { }
        while (SessionLog.ElapsedMilliseconds() < lastActivityTime + interByteDelay); // Wait for inter-byte pause

        port.Write(new byte[1] { value }, 0, 1); // Send byte
        lastActivityTime = SessionLog.ElapsedMilliseconds();
        SessionLog.Log(ResourceStringTable.LoadString(-800772419) + EcuHelpers.ToHexString(value), 0);
        byte echo = (byte)port.ReadByte();
        // Set when the echo arrives more than 15 ms after the write.
        if (lastActivityTime + 15 < SessionLog.ElapsedMilliseconds()) warningCountdown = 25; // See if we suffered a long delay - PC IO subsystems can do funny things sometimes.
        if (value != echo) { SessionLog.Log(ResourceStringTable.LoadString(-800772406) + EcuHelpers.ToHexString(echo), 0); throw new Exception(ResourceStringTable.LoadString(-800772394)); } // Mismatch
    }

    //**********************************************************************************
    // Read a Keyword 2000 (ISO14230) message, checking the checksums.
    // Try to keep this as tight as possible!
    private byte[] ReadMessage()
    {
        // The start of the message contains a length
        byte checksum = 0;
        // When bit 7 is set, the low six bits are the data length and two address bytes follow.
        // Both address bytes go into the checksum but are not kept, so message[1] is the first
        // data byte in either format. Example: 0x82, two address bytes, two data bytes and a
        // checksum give {2, d1, d2}, while a first byte of 0x05 is taken whole as five data bytes.
        byte length = (byte)port.ReadByte(); checksum += length;
        // Depending on the message format we should interpret it differently
        string header = string.Empty;
        if (length >= 128)
        {
            length = (byte)(length & 0x3f);
            checksum += (byte)port.ReadByte();
            byte source = (byte)port.ReadByte();
            checksum += source;
            header = ResourceStringTable.LoadString(-800778226) + EcuHelpers.ToHexString(source) + ResourceStringTable.LoadString(-800773545);
        }
        byte[] message = new byte[length + 1];
        message[0] = length;
        // Now read the rest of the message
        int index;
        for (index = 0; index < length; index++) { message[index + 1] = (byte)port.ReadByte(); checksum += message[index + 1]; }
        byte received = (byte)port.ReadByte();
        // Set after the checksum byte, so the next request waits requestDelay from the end of this
        // reply.
        lastActivityTime = SessionLog.ElapsedMilliseconds();
        SessionLog.Log(ResourceStringTable.LoadString(-800772358) + header + EcuHelpers.ToHexString(message), 0);

        // Check the checksums.
        if (checksum != received) { SessionLog.Log(ResourceStringTable.LoadString(-800772597) + EcuHelpers.ToHexString(received) + ResourceStringTable.LoadString(-800772571), 0); throw new Exception(ResourceStringTable.LoadString(-800772547) + EcuHelpers.ToHexString(received) + ResourceStringTable.LoadString(-800772571)); } // Mismatch
        return message;
    }

    /// <summary>
    /// Runs until isClosed, waking every 50 ms. A round starts when PollPeriod has passed since
    /// LastPollTime and no transaction is in progress, and LastPollTime is set at the start of the
    /// round. While SendPollCommands is off, rounds are skipped but LastPollTime still advances.
    /// </summary>
    private void LiveDataLoop()
    {
        SessionLog.Log(ResourceStringTable.LoadString(-800778177), 1);
        while (!isClosed)
        {
            Thread.Sleep(50);
            // Without an open port the thread exits, except in simulation, where no port exists.
            if (port == null || !port.IsOpen)
            { if (!SessionLog.SimulationMode) { SessionLog.Log(ResourceStringTable.LoadString(-800778176), 1); return; } }
            if (SessionLog.ElapsedMilliseconds() > SessionLog.LastPollTime + SessionLog.PollPeriod && !isBusy)
            {
                SessionLog.LastPollTime = SessionLog.ElapsedMilliseconds();
                if (!SessionLog.SendPollCommands) { Thread.Sleep(100); continue; }//Only if logging activated
                int index;
                for (index = 0; index < sendQueue.Count; index++)//For each live view element
                {
                    DeviceCommand command = sendQueue[index];
                    if (command.Enabled)
                    {
                        if (SessionLog.SimulationMode)
                        {
                            byte[][] simulated = new byte[][]{
                            new byte[]{0x04, 0x61, 0x48, 0x01, 0x0E},
                            new byte[]{0x0D, 0x5A, 0x91, 0x35, 0x35, 0x31, 0x38, 0x38, 0x32, 0x31, 0x34, 0x20, 0x20, 0x20},
                            new byte[]{0x0D, 0x5A, 0x92, 0x30, 0x32, 0x38, 0x31, 0x30, 0x31, 0x31, 0x34, 0x32, 0x31, 0x20},
                            new byte[]{0x03, 0x5A, 0x93, 0x00},
                            new byte[]{0x0D, 0x5A, 0x94, 0x31, 0x30, 0x33, 0x37, 0x33, 0x36, 0x37, 0x37, 0x39, 0x30, 0x20},
                            new byte[]{0x04, 0x5A, 0x95, 0xA0, 0x44},
                            new byte[]{0x06, 0x5A, 0x99, 0x20, 0x03, 0x07, 0x13},
                            new byte[]{0x06, 0x5A, 0x05, 0x09, 0x11, 0x1F, 0x25, 0x09, 0x11, 0x1F, 0x21, 0x15},
                               };

                            // In simulation, a random value from 0 to 99 is set first and then
                            // replaced by a canned reply for a matching protocol or option prefix.
                            command.SetResult(random.Next(0, 100) + string.Empty);
                            if (command.Protocol == ResourceStringTable.LoadString(-800778156)) command.SetResult(ExtractValue(simulated[0], command.Options, command.SkipBytes, command.MaxLength, command.Keys));
                            else if (command.Options.StartsWith(ResourceStringTable.LoadString(-800756291))) command.SetResult(ExtractValue(simulated[0], command.Options, command.SkipBytes, command.MaxLength, command.Keys));
                            else if (command.Options.StartsWith(ResourceStringTable.LoadString(-800756280))) command.SetResult(ExtractValue(simulated[7], command.Options, command.SkipBytes, command.MaxLength, command.Keys));
                            Thread.Sleep(requestDelay);
                        }
                        else
                        {
                            command.SetResult(ReadValue(command.Frames[0], command.Options, command.SkipBytes, command.MaxLength, command.Keys));
                            // Checked after each read so that a Disconnect during a round stops
                            // the thread promptly.
                            if (isClosed) { SessionLog.Log(ResourceStringTable.LoadString(-800778122), 1); return; }
                        }
                    }

                }
                if (SessionLog.AdaptivePolling) { if (SessionLog.Samples.Count > 0) { SessionLog.CurrentSample().AddSample(SessionLog.ElapsedMilliseconds()); } }
                isUpdated = true;
                // index is reused to hold the round's duration in ms.
                index = SessionLog.ElapsedMilliseconds() - SessionLog.LastPollTime;
                if (index > SessionLog.MaxPollDuration) SessionLog.MaxPollDuration = index;
                // Without adaptive polling, the two comparisons leave MaxPollDuration equal to the
                // latest duration, and PollPeriod follows it. For example, a 320 ms round sets
                // both to 320, so the next round starts once 320 ms have passed since this one
                // began, which is usually already true. With adaptive polling, MaxPollDuration
                // only grows and PollPeriod is not changed here.
                if (!SessionLog.AdaptivePolling) { if (index < SessionLog.MaxPollDuration) SessionLog.MaxPollDuration = index; SessionLog.PollPeriod = SessionLog.MaxPollDuration; }
            }
        }
        SessionLog.Log(ResourceStringTable.LoadString(-800777830), 1);
    }

    /// <summary>
    /// Checks every 10 ms and sends the keep-alive only when nothing has been written or read for
    /// testerPresentInterval ms and no transaction is in progress, so steady polling suppresses it.
    /// Exits when isClosed is set or the port is not open.
    /// </summary>
    private void TesterPresentLoop()
    {
        SessionLog.Log(ResourceStringTable.LoadString(-800777813), 1);
        while (!isClosed)
        {
            Thread.Sleep(10);
            if (port == null || !port.IsOpen) { SessionLog.Log(ResourceStringTable.LoadString(-800777796), 1); return; }
            if (SessionLog.ElapsedMilliseconds() > lastActivityTime + testerPresentInterval && !isBusy)//Send only if no request was sent within the interval
            {
                byte[] response = Transact(testerPresentRequest);//Send 3E: Tester present keep alive
                // A valid reply starts with 0x01 0x7E; anything else is logged. Transact has
                // already counted a failure, so starting from a count of 0, the first empty reply
                // leaves failureCount at 1 and the second in a row raises it to 2, which closes
                // the session here.
                if (response.Length < 2 || (response[0] != 1 || response[1] != 0x7E))
                {
                    SessionLog.Log(ResourceStringTable.LoadString(-800777792), 1);
                    if (response.Length == 0 && failureCount > 1) { SessionLog.Log(ResourceStringTable.LoadString(-800777751), 1); CloseDevice(true); }
                }
            }
        }
        SessionLog.Log(ResourceStringTable.LoadString(-800777733), 1);
    }
}
