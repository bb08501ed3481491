using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Threading;

public sealed class SerialPortSession : SerialDevice4
{
    private int keepAliveInterval;
    private byte[] keepAliveRequest;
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
        this.address = address;
        sendQueue = paramCommands;
        receiveQueue = infoCommands;
    }

    /// <summary>
    /// Opens the link and fills in the identification commands. When aq is true it only reads the
    /// identification values and then reports the state, without starting the keep-alive and poll
    /// threads. All failures end in the outer catch, which reports through CloseDevice.
    /// </summary>
    public override void ApplyDialogResult(WarningDialog c, bool aq)
    {
        int i;
        byte[][] aot;
        int i0;
        DeviceCommand bl0;
        string str;
        byte[][] an;

        try
        {
            if (!aq)
            {
                // Waits about half a second in 100 ms steps, so Escape can cancel before the port
                // is touched.
                for (i = 0; i < 5; i++)
                {

                    if (c != null && c.IsEscapePressed())
                    {
                        throw new Exception(ResourceStringTable.LoadString(-800759542));
                    }
                    Thread.Sleep(100);
                }
            }
            // Simulation mode answers the identification queue from the canned replies below, by
            // index. The queue must therefore not hold more entries than this array, or indexing
            // throws.
            if (SessionLog.SimulationMode)
            {
                an = new byte[][]{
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
                aot = an;
                Thread.Sleep(2000);
                SessionLog.Log(ResourceStringTable.LoadString(-800759548), 0x1);
                for (i0 = 0; i0 < receiveQueue.Count; i0++)
                {
                    bl0 = receiveQueue[i0];
                    str = ExtractPayload(aot[i0
                    ], bl0.Options, bl0.SkipBytes, bl0.MaxLength, bl0.Keys);
                    bl0.SetResult(str);
                    if (bl0.ResultCode == 1770)
                    {
                        ecuCode = str;
                    }
                }
                isClosed = false;
                isConnected = true;
                Thread thr = new Thread(PollLoop);
                thr.Priority = ThreadPriority.Highest;
                thr.Start();
                OnConnected();
                // The simulated connect ends here as a success, with the poll thread running.
                return;
            }
            try
            {
                port = new SerialPort(AppSettings.DeviceName(), AppSettings.BaudRate(), Parity.None, 8, StopBits.One);
                // Write buffer and receive threshold values are set before Open so they take
                // effect on the opened port.
                port.WriteBufferSize = 2;
                port.ReceivedBytesThreshold = 1000;
                port.Handshake = Handshake.None;
                port.NewLine = ResourceStringTable.LoadString(-800758834);
                port.Open();
                SessionLog.Log(ResourceStringTable.LoadString(-800758841), 0x1);
                SessionLog.Log(ResourceStringTable.LoadString(-800758815), 0x1);
                // Setting 3 gets longer timeouts throughout: 5 s for the first reply here, and 2 s
                // rather than 1 s afterwards.
                if (AppSettings.PortNumber() == 3)
                {
                    port.ReadTimeout = 5000;
                }
                else
                {
                    port.ReadTimeout = 3000;
                }
                SendText(ResourceStringTable.LoadString(-800759040));
                SessionLog.Log(ResourceStringTable.LoadString(-800759014), 0x1);
                str = ReadResponse();
                // The reply to the first command must contain the expected marker, or the adapter
                // is treated as absent.
                if (!str.Contains(ResourceStringTable.LoadString(-800759002)))
                {
                    SessionLog.Log(ResourceStringTable.LoadString(-800758990), 0x1);
                    throw new Exception(ResourceStringTable.LoadString(-800758990));
                }
                if (AppSettings.PortNumber() == 3)
                {
                    port.ReadTimeout = 2000;
                }
                else
                {
                    port.ReadTimeout = 1000;
                }
                // These adapter setup commands run in this order before any ECU traffic. The last
                // one must answer with the OK marker, or the link is rejected.
                SendAtCommand(ResourceStringTable.LoadString(-800758611));
                SendAtCommand(ResourceStringTable.LoadString(-800758600));
                SendAtCommand(ResourceStringTable.LoadString(-800777000));
                SendAtCommand(ResourceStringTable.LoadString(-800777003));
                SendAtCommand(ResourceStringTable.LoadString(-800758570));
                SendAtCommand(ResourceStringTable.LoadString(-800776991) + EcuHelpers.ToHexString(address) + ResourceStringTable.LoadString(-800758768));
                str = SendAtCommand(ResourceStringTable.LoadString(-800776961));
                if (!str.Contains(ResourceStringTable.LoadString(-800777995)))
                {
                    throw new Exception(ResourceStringTable.LoadString(-800758692));
                }
            }
            catch (Exception ex0)
            {
                SessionLog.Log(ex0.Message, 0x1);
                failureReason = ex0.Message;
                throw new Exception(ResourceStringTable.LoadString(-800758671));
            }
            SessionLog.Log(ResourceStringTable.LoadString(-800758391), 0x1);
            if (c != null && c.IsEscapePressed())
            {
                throw new Exception(ResourceStringTable.LoadString(-800759542));
            }
            // The background threads start only for a full connect. Both exit once isClosed
            // turns true, so it is cleared just before they start.
            if (!aq)
            {
                Thread thr0 = new Thread(KeepAliveLoop);
                thr0.Priority = ThreadPriority.Highest;
                isClosed = false;
                thr0.Start();
                Thread thr1 = new Thread(PollLoop);
                thr1.Priority = ThreadPriority.Highest;
                thr1.Start();
            }
            for (i0 = 0; i0 < receiveQueue.Count; i0++)
            {
                bl0 = receiveQueue[i0];
                str = BuildCommand(bl0.Frames[0], bl0.Options, bl0.SkipBytes, bl0.MaxLength, bl0.Keys);
                bl0.SetResult(str);
                if (bl0.ResultCode == 1770)
                {
                    ecuCode = str;
                    SessionLog.Log(ResourceStringTable.LoadString(-800758380) + str, 0x2);
                }
            }
            // With aq the port stays open but isConnected is not set, and the state is reported as not
            // connected.
            if (aq)
            {
                CloseDevice(false);
                return;
            }
            isConnected = true;
            OnConnected();
        }
        catch (Exception ex1)
        {
            // A cancel via Escape gets its own failureReason text. Only the port-setup failure message
            // passes false to CloseDevice.
            if (ex1.Message == ResourceStringTable.LoadString(-800759542))
            {
                failureReason = ResourceStringTable.LoadString(-800758343);
            }
            SessionLog.Log(ex1.Message, 0x1);
            SessionLog.Log(ResourceStringTable.LoadString(-800758321), 0x1);
            CloseDevice(!ex1.Message.Equals(ResourceStringTable.LoadString(-800758671)));
        }
    }
    /// <summary>
    /// Closes the session. It does nothing when already closed, and in simulation it returns early
    /// unless aq is set. Setting isClosed first makes the poll and keep-alive loops exit.
    /// </summary>
    public override void SetFlags(bool c, bool aq)
    {
        if (isClosed)
        {
            return;
        }
        SessionLog.Log(ResourceStringTable.LoadString(-800758319) + (c ? ResourceStringTable.LoadString(-800758300) : string.Empty), 0x1);
        if (SessionLog.SimulationMode && !aq)
        {
            return;
        }
        isClosed = true;
        isConnected = false;
        // The pause lets the loops see isClosed and finish any exchange in progress before the
        // port closes.
        Thread.Sleep(500);
        if (port != null)
        {
            if (port.IsOpen)
            {
                // The closing command waits for an exchange that is still running.
                TakePort();
                try
                {
                    try { SendAtCommand(ResourceStringTable.LoadString(-800758519)); } finally { port.Close(); isBusy = false; }
                    SessionLog.Log(ResourceStringTable.LoadString(-800758524), 0x1);
                }
                catch (Exception ex0)
                {
                    SessionLog.Log(ResourceStringTable.LoadString(-800758482) + ex0.Message, 0x1);
                }
                SessionLog.Log(ResourceStringTable.LoadString(-800758439), 0x1);
                SessionLog.Log(ResourceStringTable.LoadString(-800756651), 0x1);
            }
        }
        OnDisconnected(aq);
    }
    /// <summary>
    /// Returns null when the reply is shorter than 3 bytes, which includes an empty reply after a
    /// failed exchange. Callers must handle null as well as an empty list.
    /// </summary>
    public override List<PageRecord> ReadRecords()
    {
        List<PageRecord> li = new List<PageRecord>();
        byte[] res;
        if (SessionLog.SimulationMode)
        {
            res = simulatedFaults;
        }
        else
        {
            res = Exchange(readFaultsRequest);
        }
        if (res.Length < 3)
        {
            SessionLog.Log(ResourceStringTable.LoadString(-800758411), 0x1);
            return null;
        }
        int dts = res[0x2];
        // Each fault record is 3 bytes starting at index 3, and the count byte at index 2 caps how
        // many are read. Example: a count of 2 in a 10-byte reply reads records at 3 and 6. The
        // loop stops early if fewer bytes arrived than the count claims.
        for (int aof = 0x0, i = 0x3; aof < dts && i < (res.Length - 2); i += 0x3, aof++)
        {
            PageRecord li0 = new PageRecord();
            byte[] b = { res[i], res[i + 1] };
            li0.Label = EcuHelpers.ToHexString(b).Replace(ResourceStringTable.LoadString(-800756651), string.Empty);
            li0.Kind = res[i + 2];
            li0.Remark = DescribeStatusBits(li0.Kind);
            li0.Code = DescribeStatusType(li0.Kind);
            li0.Comment = DescribeLampBit(li0.Kind);
            string str0 = string.Empty;
            // The top two bits of the first code byte pick one of four prefixes. The remaining 6
            // bits plus the second byte form the shown number.
            if ((res[i] & 0xc0) == 0x0)
            {
                str0 = ResourceStringTable.LoadString(-800758111);
            }
            else
            {
                if ((res[i] & 0xc0) == 0x40)
                {
                    str0 = ResourceStringTable.LoadString(-800758087);
                }
                else
                {
                    if ((res[i] & 0xc0) == 0x80)
                    {
                        str0 = ResourceStringTable.LoadString(-800758095);
                    }
                    else
                    {
                        if ((res[i] & 0xc0) == 0xc0)
                        {
                            str0 = ResourceStringTable.LoadString(-800758071);
                        }
                    }
                }
            }
            // Masking with 0x3f drops the two prefix bits. Example: 0x43 0x01 gives a prefix from
            // the 0x40 branch and the digits 0301.
            byte[] cs = { (byte)(res[i] & 0x3f), res[i + 1] };
            li0.Note = str0 + EcuHelpers.ToHexString(cs).Replace(ResourceStringTable.LoadString(-800756651), string.Empty);
            // Only the highest set bit among 0x8, 0x4, 0x2 and 0x1 adds a tag, because the checks
            // are an else-chain. 0x0C therefore tags as 0x8 only.
            if ((li0.Kind & 0x8) != 0)
            {
                li0.Tag += ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777866)) + ResourceStringTable.LoadString(-800756651);
            }
            else
            {
                if ((li0.Kind & 0x4) != 0)
                {
                    li0.Tag += ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777599)) + ResourceStringTable.LoadString(-800756651);
                }
                else
                {
                    if ((li0.Kind & 0x2) != 0)
                    {
                        li0.Tag += ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777572)) + ResourceStringTable.LoadString(-800756651);
                    }
                    else
                    {
                        if ((li0.Kind & 0x1) != 0)
                        {
                            li0.Tag += ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777577)) + ResourceStringTable.LoadString(-800756651);
                        }
                    }
                }
            }
            // Bits 0x60 are a two-bit field whose four values are all covered, so exactly one of
            // these tags is always appended.
            if ((li0.Kind & 0x60) == 0x0)
            {
                li0.Tag += ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777566)) + ResourceStringTable.LoadString(-800756651);
            }
            else
            {
                if ((li0.Kind & 0x60) == 0x20)
                {
                    li0.Tag += ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777539)) + ResourceStringTable.LoadString(-800756651);
                }
                else
                {
                    if ((li0.Kind & 0x60) == 0x40)
                    {
                        li0.Tag += ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800758079)) + ResourceStringTable.LoadString(-800756651);
                    }
                    else
                    {
                        if ((li0.Kind & 0x60) == 0x60)
                        {
                            li0.Tag += ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800758052)) + ResourceStringTable.LoadString(-800756651);
                        }
                    }
                }
            }
            // Bit 0x80 always adds one of two tags. The same bit drives DescribeLampBit.
            if ((li0.Kind & 0x80) == 0x0)
            {
                li0.Tag += ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800758057)) + ResourceStringTable.LoadString(-800756651);
            }
            else
            {
                li0.Tag += ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800758046)) + ResourceStringTable.LoadString(-800756651);
            }
            li.Add(li0);
        }
        return li;
    }
    /// <summary>
    /// Text for the highest set bit among the low four status bits, or empty when none are set.
    /// </summary>
    private string DescribeStatusBits(byte dte)
    {
        string str = string.Empty;
        if ((dte & 0x8) != 0)
        {
            str = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777528));
        }
        else
        {
            if ((dte & 0x4) != 0)
            {
                str = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777533));
            }
            else
            {
                if ((dte & 0x2) != 0)
                {
                    str = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777506));
                }
                else
                {
                    if ((dte & 0x1) != 0)
                    {
                        str = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777495));
                    }
                }
            }
        }
        return (str);
    }
    /// <summary>
    /// Text for the two-bit field in 0x60; values 0, 32, 64 and 96 cover every case.
    /// </summary>
    private string DescribeStatusType(byte dte)
    {
        string str = string.Empty;
        if ((dte & 96) == 0)
        {
            str = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777500));
        }
        else
        {
            if ((dte & 96) == 32)
            {
                str = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777473));
            }
            else
            {
                if ((dte & 96) == 64)
                {
                    str = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800758209));
                }
                else
                {
                    if ((dte & 96) == 96)
                    {
                        str = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777718));
                    }
                }
            }
        }
        return (str);

    }
    private string DescribeLampBit(byte dte)
    {
        string str = string.Empty;
        if ((dte & 128) != 0)
        {
            str = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800758203));
        }
        return (str);
    }
    /// <summary>
    /// Sends the clear request. Simulation mode instead replaces the canned fault reply with one
    /// that has a count of 0, so a later ReadRecords returns an empty list. A real reply counts as
    /// success only if byte 1 is 0x54.
    /// </summary>
    public override void Poll()
    {
        if (SessionLog.SimulationMode)
        {
            simulatedFaults = new byte[] { 0x02, 0x58, 0x00, 0x5A };
            return;
        }
        byte[] by = Exchange(clearFaultsRequest);
        if (by.Length < 3 || by[1] != 0x54)
        {
            SessionLog.Log(ResourceStringTable.LoadString(-800758192), 0x1);
        }
    }
    protected override void Send(DeviceCommand c)
    {
        if (SessionLog.SimulationMode)
        {
            Thread.Sleep(3000);
            if (c.Options.Contains(ResourceStringTable.LoadString(-800757880)))
            {
                this.ReportResult(true, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757885)), ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757858)) + ResourceStringTable.LoadString(-800757847));
            }
            else
            {
                this.ReportResult(false, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757885)), string.Empty);
            }
            return;
        }
        // Commands are refused while these two log flags differ.
        if (SessionLog.LogBufferingEnabled != SessionLog.WriteLogFile)
        {
            this.ReportResult(false, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757775)), ResourceStringTable.LoadString(-800777206));
            return;
        }
        if (c.Options.Contains(ResourceStringTable.LoadString(-800757880)))
        {
            RunRoutine(c);
            return;
        }
        if (c.Options.Contains(ResourceStringTable.LoadString(-800757853)))
        {
            WriteMaskedValue(c);
            return;
        }
        RunAction(c);
    }
    /// <summary>
    /// Sends the first frame, then the remaining frames with a pause chosen from the options: 500
    /// ms, 1000 ms, or 2000 ms by default.
    /// </summary>
    private void RunAction(DeviceCommand c)
    {
        byte[] holder = Exchange(c.Frames[0]);
        int delay = 2000;
        if (c.Options.Contains(ResourceStringTable.LoadString(-800757835)))
        {
            delay = 500;
        }
        else
        {
            if (c.Options.Contains(ResourceStringTable.LoadString(-800757822)))
            {
                delay = 1000;
            }
        }
        // A negative reply has 0x7F at index 1 and the reason code at index 3. An empty reply,
        // meaning the exchange failed, is treated the same way.
        if (holder.Length == 0 || (holder.Length > 1 && holder[1] == 0x7F))
        {
            string err = string.Empty;
            if ((holder.Length > 3) && (holder[3] == 0x22))
            {
                err = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757781));
            }
            else
            {
                if ((holder.Length > 3) && (holder[3] == 0x11))
                {
                    err = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757786));
                }
            }
            this.ReportResult(false, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757775)), err);
            return;
        }
        if (c.Options.Contains(ResourceStringTable.LoadString(-800777186)))
        {
            // Waits up to 60 × 500 ms = 30 s for the flush flag, or a fixed 10 s otherwise. In the
            // fixed case count stays 60, so success is always reported.
            int count = 60;
            if (c.Options.Contains(ResourceStringTable.LoadString(-800777171)))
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
            string m = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757775));
            string time = string.Empty;
            if (count > 0)
            {
                m = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757885));
                time = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757858)) + BuildCommand(c.Frames[1], ResourceStringTable.LoadString(-800756291), c.SkipBytes, c.MaxLength, c.Keys);
            }
            this.ReportResult(false, m, time);
        }
        else
        {
            if ((c.Frames.Length > 2))
            {
                for (int i = 1; i < c.Frames.Length; i++)
                {
                    Thread.Sleep(delay);
                    Exchange(c.Frames[i]);
                }
            }
            else
            {
                // With exactly two frames and the default 2000 ms delay, the pause is 2000 + 6000
                // = 8000 ms before the second frame. With a single frame it is 2000 + 8000 ms.
                if (c.Frames.Length == 2)
                {
                    for (int i = 1; i < c.Frames.Length; i++)
                    {
                        Thread.Sleep(delay);
                        if (delay > 1000)
                        {
                            Thread.Sleep(3 * delay);
                        }
                        Exchange(c.Frames[i]);
                    }
                }
                else
                {
                    Thread.Sleep(delay);
                    if (delay > 1000)
                    {
                        Thread.Sleep(4 * (delay));
                    }
                }
            }
            this.ReportResult(false, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757885)), string.Empty);
        }
    }
    /// <summary>
    /// Starts a routine, then polls its result with a request built from the routine id at byte 2
    /// of the first frame. It runs at most 1800 × 500 ms = 15 min.
    /// </summary>
    private void RunRoutine(DeviceCommand c)
    {
        byte[] by = Exchange(c.Frames[0]);
        byte[] send = new byte[] { 0x02, 0x33, c.Frames[0][2] };
        int counting = 1800;
        bool check = true;
        while (counting > 0 && check != false)
        {
            Thread.Sleep(500);
            SessionLog.Log(ResourceStringTable.LoadString(-800758004), 0x1);
            by = Exchange(send);
            // Polling continues only while the ECU answers with a negative 0x33 reply whose code
            // is 0x21 or 0x23. Any other reply ends the wait.
            if (by.Length <= 3 || by[1] != 0x7F || by[2] != 0x33 || ((by[3] != 0x21) && (by[3] != 0x23)))
            {
                check = false;
            }
            counting--;
        }
        string picked = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757972));
        if (by.Length > 3 && by[1] == 0x73)
        {
            if (c.Keys.Length > 0)
            {
                byte got = by[3];
                byte rw, re;
                string ot;
                picked = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757858)) + ResourceStringTable.LoadString(-800756651) + EcuHelpers.ToHexString(by[3]);
                // Each key is two hex bytes, mask then value, followed by the text. The first key
                // whose masked result matches wins. The last key is the fallback, so it is taken
                // even without a match.
                for (int rd = 0; rd < c.Keys.Length; rd++)
                {
                    ot = c.Keys[rd];
                    rw = byte.Parse(ot.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
                    re = byte.Parse(ot.Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
                    if ((got & rw) == re || rd == c.Keys.Length - 1)
                    {
                        picked = ot.Substring(4);
                        break;
                    }
                }
            }
            else
            {
                if (by.Length == 4)
                {
                    picked = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757858)) + ResourceStringTable.LoadString(-800756651) + EcuHelpers.ToHexString(by[3]);
                }
                else
                {
                    if (by.Length == 5)
                    {
                        picked = string.Concat(ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757858)), ResourceStringTable.LoadString(-800756651), EcuHelpers.ToHexString(by[3]), ResourceStringTable.LoadString(-800756651), EcuHelpers.ToHexString(by[4]));
                    }
                    else
                    {
                        if (by.Length > 5)
                        {
                            picked = string.Concat(new string[] {
                                ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757858)),
                                ResourceStringTable.LoadString(-800756651),
                                EcuHelpers.ToHexString(by[3]),
                                ResourceStringTable.LoadString(-800756651),
                                EcuHelpers.ToHexString(by[4]),
                                ResourceStringTable.LoadString(-800756651),
                                EcuHelpers.ToHexString(by[5])
                            });
                        }
                    }
                }
            }
        }
        this.ReportResult(true, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757885)), picked);
    }
    /// <summary>
    /// Reads the current value, then merges it into a copy of the second frame from index 3
    /// onward. Bits set in the key's mask come from the frame; all other bits keep the read value.
    /// Missing read bytes count as 0.
    /// </summary>
    private void WriteMaskedValue(DeviceCommand c)
    {
        byte[] unlocked = Exchange(c.Frames[0]);
        if (unlocked.Length < 4)
        {
            string str0 = string.Empty;
            this.ReportResult(false, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757775)), str0);
            return;
        }
        byte[] frame = (byte[])c.Frames[1].Clone();
        for (int rd = 3; rd < c.Frames[1].Length; rd++)
        {
            byte pa = 0x0;
            if (unlocked.Length > rd)
            {
                pa = unlocked[rd];
            }
            byte actiData = c.Frames[1][rd];
            // Example: key "0F", so the mask inverts to 0xF0. Read 0xA5 with frame 0x03 gives
            // (0xA5 & 0xF0) | 0x03 = 0xA3.
            byte mask = byte.Parse(c.Keys[0].Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
            mask = (byte)(mask ^ 0xff);
            pa = (byte)(pa & mask);
            pa = (byte)(pa | actiData);
            // The merge goes into a copy, so the command's own frame keeps the new bits for a
            // repeat run.
            frame[rd] = pa;
        }
        Thread.Sleep(1000);
        unlocked = Exchange(frame);
        if (unlocked.Length == 0 || (unlocked.Length > 1 && unlocked[1] == 0x7F))
        {
            string str0 = string.Empty;
            if ((unlocked.Length > 3) && (unlocked[3] == 0x22))
            {
                str0 = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757781));
            }
            else
            {
                if ((unlocked.Length > 3) && (unlocked[3] == 0x11))
                {
                    str0 = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757786));
                }
            }
            this.ReportResult(false, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757775)), str0);
            return;
        }
        Thread.Sleep(1000);
        this.ReportResult(false, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757885)), string.Empty);
    }
    /// <summary>
    /// Retries up to three more times while the ECU replies negatively with code 0x21, then decodes
    /// whatever came last.
    /// </summary>
    public override string BuildCommand(byte[] ui, string dts, int aq, int pid, string[] dn)
    {
        byte[] holder = Exchange(ui);
        if (holder.Length > 3)
        {
            if ((holder[1] == 0x7F) && (holder[3] == 0x21))
            {
                holder = Exchange(ui);
            }
        }
        if ((holder.Length > 3) && (holder[1] == 0x7F) && (holder[3] == 0x21))
        {
            holder = Exchange(ui);
        }
        if ((holder.Length > 3) && (holder[1] == 0x7F) && (holder[3] == 0x21))
        {
            holder = Exchange(ui);
        }
        return (ExtractPayload(holder, dts, aq, pid, dn));
    }
    private byte[] Transmit(byte[] pr)
    {
        // Drops stale input so the reply read next belongs to this request.
        if (port.BytesToRead > 0)
        {
            port.ReadExisting();
        }
        // Byte 0 of a request is its length and is not sent; only the rest goes out as hex.
        byte[] pld = new byte[pr.Length - 1];
        int io;
        for (io = 0x1; io < pr.Length; io++)
        {
            pld[io - 1] = pr[io];
        }
        SendText(EcuHelpers.ToHexString(pld));
        string res = ReadResponse();
        StringBuilder sb = new StringBuilder();
        string ps = string.Empty;
        // Keeps only the last line longer than one character before the prompt or newline, so
        // echoes and status lines are ignored.
        for (int aof = 0x0; aof < res.Length; aof++)
        {
            if ((res[aof] != '\r') && (res[aof] != '\n') && (res[aof] != '>'))
            {
                sb.Append(res[aof]);
            }
            else
            {
                if (sb.Length > 1)
                {
                    ps = sb.ToString();
                }
                sb = new StringBuilder();
            }
        }
        // A fixed prefix is put back in front of the hex before parsing, so that replies line up
        // with the length-prefixed layout used by the parsers.
        ps = ResourceStringTable.LoadString(-800760158) + ps;
        SessionLog.Log(ResourceStringTable.LoadString(-800778061) + ps, 0x0);
        return EcuHelpers.FromHexString(ps);
    }
    /// <summary>
    /// Serialises port access between the UI and the background threads through isBusy. The
    /// timestamp also drives the keep-alive timer. It returns an empty array on any exception and
    /// reports the link lost only while the session is open.
    /// </summary>
    private byte[] Exchange(byte[] pr)
    {
        byte[] trg = new byte[0x0];
        try
        {
            TakePort();
            lastActivityTime = SessionLog.ElapsedMilliseconds();
            trg = Transmit(pr);
            // Setting 3 retries up to two more times on an empty reply.
            if (AppSettings.PortNumber() == 3)
            {
                if (trg.Length == 0)
                {
                    trg = Transmit(pr);
                }
                if (trg.Length == 0)
                {
                    trg = Transmit(pr);
                }
            }
            lastActivityTime = SessionLog.ElapsedMilliseconds();
            isBusy = false;
            return (trg);
        }
        catch (Exception ex0)
        {
            if (!isClosed)
            {
                SessionLog.Log(ex0.Message + ResourceStringTable.LoadString(-800778020), 0x1);
                isBusy = false;
                SessionLog.Log(ResourceStringTable.LoadString(-800778026), 0x1);
                CloseDevice(true);
            }
            isBusy = false;
            return (new byte[] { });
        }
    }
    /// <summary>
    /// aq counts data bytes to skip after the two header bytes, and pid caps how many are taken.
    /// Example: aq 1 and pid 2 on a 6-byte reply takes bytes 3 and 4. Replies that are too short or
    /// negative give an empty string.
    /// </summary>
    public string ExtractPayload(byte[] ui, string dts, int aq, int pid, string[] dn)
    {
        string str = string.Empty;
        aq += 0x2;
        if (ui.Length <= aq)
        {
            return str;
        }
        if (ui[1] == 0x7F)
        {
            return str;
        }
        int end = ui.Length - aq;
        if (pid < end)
        {
            end = pid;
        }
        byte[] by = new byte[end];
        for (int io = 0; io < by.Length; io++)
        {
            by[io] = ui[io + aq];
        }
        str = this.DecodeValue(by, dts, dn);
        return (str);
    }
    private void SendText(string pr)
    {
        SessionLog.Log(ResourceStringTable.LoadString(-800777992) + pr, 0x0);
        // Setting 3 writes one character at a time and then the line ending.
        if (AppSettings.PortNumber() == 3)
        {
            for (int io = 0; io < pr.Length; io++)
            {
                port.Write(pr.Substring(io, 0x1));
            }
            port.Write(port.NewLine);
        }
        else
        {
            port.WriteLine(pr);
        }
    }
    /// <summary>
    /// When the reply lacks the OK marker, setting 3 reads one extra reply, since the first may be
    /// an echo.
    /// </summary>
    private string SendAtCommand(string pr)
    {
        SendText(pr);
        string res = ReadResponse();
        SessionLog.Log(ResourceStringTable.LoadString(-800778194) + res, 0x0);
        if (!res.Contains(ResourceStringTable.LoadString(-800777995)))
        {
            SessionLog.Log(ResourceStringTable.LoadString(-800778226) + pr + ResourceStringTable.LoadString(-800778234), 0x0);
            if (AppSettings.PortNumber() == 3)
            {
                res = ReadResponse();
                SessionLog.Log(ResourceStringTable.LoadString(-800778194) + res, 0x0);
            }
        }
        lastActivityTime = SessionLog.ElapsedMilliseconds();
        return res;
    }
    /// <summary>
    /// Blocks until the terminator text arrives. A read timeout throws TimeoutException to the
    /// caller.
    /// </summary>
    private string ReadResponse()
    {
        string res = string.Empty;
        while (!res.EndsWith(ResourceStringTable.LoadString(-800778218)))
        {
            res += (char)port.ReadByte();
        }
        SessionLog.Log(ResourceStringTable.LoadString(-800778194) + res, 0x0);
        return (res);
    }
    private void PollLoop()
    {
        SessionLog.Log(ResourceStringTable.LoadString(-800778177), 0x1);
        SessionLog.LastPollTime = 0;
        // Polls every enabled command once per PollPeriod while no other exchange is running. The
        // loop stops when the session closes or the port closes.
        while (!isClosed)
        {
            Thread.Sleep(50);
            if ((port == null || !port.IsOpen) && !SessionLog.SimulationMode)
            {
                SessionLog.Log(ResourceStringTable.LoadString(-800778176), 0x1);
                return;
            }
            if ((SessionLog.ElapsedMilliseconds() > (SessionLog.LastPollTime + SessionLog.PollPeriod)) && isBusy == false)
            {
                SessionLog.LastPollTime = SessionLog.ElapsedMilliseconds();
                if (SessionLog.SendPollCommands == false)
                {
                    Thread.Sleep(100);
                    continue;
                }
                for (int io = 0; io < sendQueue.Count; io++)
                {
                    DeviceCommand ic = sendQueue[io];
                    if (ic.Enabled == true)
                    {
                        if (!SessionLog.SimulationMode)
                        {
                            ic.SetResult(BuildCommand(ic.Frames[0], ic.Options, ic.SkipBytes, ic.MaxLength, ic.Keys));
                            if (isClosed)
                            {
                                SessionLog.Log(ResourceStringTable.LoadString(-800778122), 0x1);
                                return;
                            }
                        }
                        else
                        {
                            byte[][] cmds = new byte[][]{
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
                            // Simulation mode first gives a random 0–99 and then overrides it with
                            // a canned reply for recognised protocols and options.
                            ic.SetResult(string.Concat(random.Next(0, 100)));
                            if (ic.Protocol == ResourceStringTable.LoadString(-800778156))
                            {
                                ic.SetResult(ExtractPayload(cmds[0], ic.Options, ic.SkipBytes, ic.MaxLength, ic.Keys));
                            }
                            else
                            {
                                if (ic.Options.StartsWith(ResourceStringTable.LoadString(-800756291)))
                                {
                                    ic.SetResult(ExtractPayload(cmds[0], ic.Options, ic.SkipBytes, ic.MaxLength, ic.Keys));
                                }
                                else
                                {
                                    if (ic.Options.StartsWith(ResourceStringTable.LoadString(-800756280)))
                                    {
                                        ic.SetResult(ExtractPayload(cmds[7], ic.Options, ic.SkipBytes, ic.MaxLength, ic.Keys));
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
                isUpdated = true;
                int nw = SessionLog.ElapsedMilliseconds() - SessionLog.LastPollTime;
                if (nw > SessionLog.MaxPollDuration)
                {
                    SessionLog.MaxPollDuration = nw;
                }
                // Without adaptive polling, the period follows the last cycle's duration, so the
                // next cycle starts as soon as this one would have finished.
                if (SessionLog.AdaptivePolling == false)
                {
                    if (nw < SessionLog.MaxPollDuration)
                    {
                        SessionLog.MaxPollDuration = nw;
                    }
                    SessionLog.PollPeriod = SessionLog.MaxPollDuration;
                }
            }
        }
        SessionLog.Log(ResourceStringTable.LoadString(-800777830), 0x1);
    }
    private void KeepAliveLoop()
    {
        SessionLog.Log(ResourceStringTable.LoadString(-800777813), 0x1);
        while (!isClosed)
        {
            Thread.Sleep(10);
            if (port == null || !port.IsOpen)
            {
                SessionLog.Log(ResourceStringTable.LoadString(-800777796), 0x1);
                return;
            }
            // A keep-alive is sent only after keepAliveInterval ms without traffic. Every exchange
            // resets that timer through lastActivityTime.
            if (SessionLog.ElapsedMilliseconds() <= (lastActivityTime + keepAliveInterval) || isBusy)
            {
                continue;
            }
            byte[] ehl = Exchange(keepAliveRequest);
            // A valid keep-alive reply has 0x7E at index 1. After repeated failures, an empty
            // reply reports the link as lost.
            if (ehl.Length < 2 || ehl[1] != 0x7E)
            {
                SessionLog.Log(ResourceStringTable.LoadString(-800777792), 0x1);
                failureCount++;
                if (ehl.Length == 0 && failureCount > 1)
                {
                    SessionLog.Log(ResourceStringTable.LoadString(-800777751), 0x1);
                    CloseDevice(true);
                }
                continue;
            }
            failureCount = 0x0;
        }
        SessionLog.Log(ResourceStringTable.LoadString(-800777733), 0x1);
    }
}
