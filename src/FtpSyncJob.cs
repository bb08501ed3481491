/*
 * Reads a device's stored data three times over a serial session and requires all three reads to
 * agree. It then splits the status and configuration bytes into eight-byte bit arrays, derives two
 * error masks from them, and rebuilds the receive queue as labelled sections listing every
 * definition whose bit is set. Connect must run first: it snapshots both queues into private lists
 * and fills configData, statusData and the bit arrays that Send, WriteConfiguration,
 * ApplySelection and ReadValue use later. Send routes a command either to ApplySelection, which
 * patches configData in memory, or to WriteConfiguration, which sends a configuration frame to
 * each activated module, uploads the session log with FtpWebRequest and reports a result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

public sealed class FtpSyncJob : SerialDevice4 {
    /// <summary>
    /// Each Connect increments these once per definition whose bit is set in errorBits or
    /// internalErrorBits. Nothing shown resets them, so they add up across calls.
    /// </summary>
    public int CanErrorCount; public int InternalErrorCount;
    string variant = string.Empty;
    /// <summary>
    /// Filled by Connect from sendQueue and receiveQueue. Connect later clears those queues, and
    /// these separate lists keep the entries.
    /// </summary>
    List<DeviceCommand> definitions = new List<DeviceCommand>();
    List<DeviceCommand> readings = new List<DeviceCommand>();
    string protocol = ResourceStringTable.LoadString(-800756851);
    /// <summary>
    /// Start empty and are filled from hex results in Connect. configData is later patched by
    /// ApplySelection and replaced by WriteConfiguration.
    /// </summary>
    byte[] configData = new byte[0];
    byte[] identData = new byte[0];
    byte[] statusData = new byte[0];
    /// <summary>
    /// One byte per group of definitions. A definition selects its byte with SkipBytes - 1, so
    /// SkipBytes must be 1 to 8 for every definition used.
    /// </summary>
    byte[] inputBits = new byte[8];
    byte[] switchBits = new byte[8];
    byte[] activationBits = new byte[8];
    byte[] errorBits = new byte[8];
    byte[] internalErrorBits = new byte[8];
    /// <summary>
    /// Set by Connect. It is true only when statusData bytes 24..31 equal statusData 32..39 and
    /// configData 33..40, and statusData 16..23 equal configData 25..32.
    /// </summary>
    public bool ChecksumMatches;

    /// <summary>
    /// Note the parameter order: receiveQueue comes before sendQueue, while the fields are assigned
    /// the other way round.
    /// </summary>
    public FtpSyncJob(byte address, string variant, List<DeviceCommand> receiveQueue, List<DeviceCommand> sendQueue) {
        this.address = address;
        this.variant = variant;
        this.sendQueue = sendQueue;
        this.receiveQueue = receiveQueue;
    }

    /// <summary>
    /// Every cancel check throws an Exception carrying one fixed resource message. The catch
    /// recognises that message, so cancels get their own failure reason.
    /// </summary>
    public override void Connect(WarningDialog dialog, bool probeOnly) {
        Thread.Sleep(500);
        // The entries are copied here because both queues are cleared further down, and the
        // definition loops still need these entries.
        foreach (DeviceCommand command in this.sendQueue) definitions.Add(command);
        foreach (DeviceCommand reading in this.receiveQueue) readings.Add(reading);
        // Only interfaces 4 and 5 run EcuSerialSession.RunInit(false) before the first read.
        if (AppSettings.InterfaceNumber() == 4 || AppSettings.InterfaceNumber() == 5) {
            EcuSerialSession.RunInit(false);
        }
        SessionLog.Log(ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800667352)), 2);
        try {
            if (dialog != null && dialog.IsEscapePressed()) throw new Exception(ResourceStringTable.LoadString(-800759542));

            // Interface 5 waits 40 x 100 ms, about 4 s, before the first read, and checks for escape on
            // each tick.
            if (AppSettings.InterfaceNumber() == 5) {
                for (int i = 0; i < 40; i++) {
                    Thread.Sleep(100);
                    if (dialog != null && dialog.IsEscapePressed()) throw new Exception(ResourceStringTable.LoadString(-800759542));
                }
            }

            // The readings list is passed to the device, and after ReadIdentification the results
            // are taken from that same list by label.
            SerialDevice4 device = SerialDevice4.Create(this.protocol, this.variant, this.address, this.readings, this.sendQueue);
            device.ReadIdentification();
            if (dialog != null && dialog.IsEscapePressed()) throw new Exception(ResourceStringTable.LoadString(-800759542));
            // Three labels select the config, ident and status buffers. Readings with any other
            // label are ignored, and a buffer with no matching reading stays empty.
            for (int i = 0; i < readings.Count; i++) {
                if (readings[i].Label == ResourceStringTable.LoadString(-800794215)) {
                    this.configData = EcuHelpers.FromHexString(readings[i].GetResult());
                } else if (readings[i].Label == ResourceStringTable.LoadString(-800794191)) {
                    this.identData = EcuHelpers.FromHexString(readings[i].GetResult());
                } else if (readings[i].Label == ResourceStringTable.LoadString(-800794145)) {
                    this.statusData = EcuHelpers.FromHexString(readings[i].GetResult());
                }
            }
            // The first read counts as usable only with more than 25 config bytes. For example, a
            // 20-byte or empty read leaves valid false, skips both confirmation reads and ends in
            // the checksum exception.
            bool valid = this.configData.Length > 25;
            // Interfaces 3 and 5 pause about 4 s between reads. Other interfaces read back to back.
            if (AppSettings.InterfaceNumber() == 3 || AppSettings.InterfaceNumber() == 5) {
                for (int i = 0; i < 40; i++) {
                    Thread.Sleep(100);
                    if (dialog != null && dialog.IsEscapePressed()) throw new Exception(ResourceStringTable.LoadString(-800759542));
                }
            }
            // The second read re-creates the device and compares the hex of each stored buffer
            // with the new result. The first mismatch clears valid and stops the loop.
            if (valid) {
                device = SerialDevice4.Create(this.protocol, this.variant, this.address, this.readings, this.sendQueue);
                device.ReadIdentification();
                if (dialog != null && dialog.IsEscapePressed()) throw new Exception(ResourceStringTable.LoadString(-800759542));
                for (int i = 0; i < readings.Count; i++) {
                    if (readings[i].Label == ResourceStringTable.LoadString(-800794215)) {
                        if (EcuHelpers.ToHexString(this.configData) != readings[i].GetResult()) {
                            valid = false;
                            break;
                        }
                    } else if (readings[i].Label == ResourceStringTable.LoadString(-800794191)) {
                        if (EcuHelpers.ToHexString(this.identData) != readings[i].GetResult()) {
                            valid = false;
                            break;
                        }
                    } else if (readings[i].Label == ResourceStringTable.LoadString(-800794145)) {
                        if (EcuHelpers.ToHexString(this.statusData) != readings[i].GetResult()) {
                            valid = false;
                            break;
                        }
                    }
                }
            }
            // The third read repeats the same comparison after another pause on interfaces 3 and
            // 5, so all three reads must match.
            if (valid) {
                if (AppSettings.InterfaceNumber() == 3 || AppSettings.InterfaceNumber() == 5) {
                    for (int i = 0; i < 40; i++) {
                        Thread.Sleep(100);
                        if (dialog != null && dialog.IsEscapePressed()) throw new Exception(ResourceStringTable.LoadString(-800759542));
                    }
                }
                device = SerialDevice4.Create(this.protocol, this.variant, this.address, this.readings, this.sendQueue);
                device.ReadIdentification();
                if (dialog != null && dialog.IsEscapePressed()) throw new Exception(ResourceStringTable.LoadString(-800759542));
                for (int i = 0; i < readings.Count; i++) {
                    if (readings[i].Label == ResourceStringTable.LoadString(-800794215)) {
                        if (EcuHelpers.ToHexString(this.configData) != readings[i].GetResult()) {
                            valid = false;
                            break;
                        }
                    } else if (readings[i].Label == ResourceStringTable.LoadString(-800794191)) {
                        if (EcuHelpers.ToHexString(this.identData) != readings[i].GetResult()) {
                            valid = false;
                            break;
                        }
                    } else if (readings[i].Label == ResourceStringTable.LoadString(-800794145)) {
                        if (EcuHelpers.ToHexString(this.statusData) != readings[i].GetResult()) {
                            valid = false;
                            break;
                        }
                    }
                }
            }
            // failureReason is set before the throw, so the catch keeps it unless the message is
            // the cancel message.
            if (!valid) {
                SessionLog.Log(ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800768830)), 2);// checksum is not valid
                failureReason = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800768830));
                throw new Exception(ResourceStringTable.LoadString(-800737999)); // checksum failed
            }

            SessionLog.Log(ResourceStringTable.LoadString(-800667357), 2);// print readings
            SessionLog.Log(EcuHelpers.ToHexString(this.identData), 2);// print readings
            SessionLog.Log(EcuHelpers.ToHexString(this.statusData), 2);// print readings
            SessionLog.Log(EcuHelpers.ToHexString(this.configData), 2);// print readings

            // The bytes are copied in reverse: inputBits[0] takes statusData[23] and inputBits[7]
            // takes statusData[16]. Switch and activation bytes use the same reversal. Only
            // configData was length-checked, so a statusData shorter than 40 bytes or a configData
            // shorter than 41 throws IndexOutOfRangeException, which the catch handles like any
            // failure.
            this.inputBits[0] = this.statusData[23]; this.inputBits[1] = this.statusData[22]; this.inputBits[2] = this.statusData[21]; this.inputBits[3] = this.statusData[20]; this.inputBits[4] = this.statusData[19]; this.inputBits[5] = this.statusData[18]; this.inputBits[6] = this.statusData[17]; this.inputBits[7] = this.statusData[16];
            this.switchBits[0] = this.configData[32]; this.switchBits[1] = this.configData[31]; this.switchBits[2] = this.configData[30]; this.switchBits[3] = this.configData[29]; this.switchBits[4] = this.configData[28]; this.switchBits[5] = this.configData[27]; this.switchBits[6] = this.configData[26]; this.switchBits[7] = this.configData[25];
            this.activationBits[0] = this.statusData[31]; this.activationBits[1] = this.statusData[30]; this.activationBits[2] = this.statusData[29]; this.activationBits[3] = this.statusData[28]; this.activationBits[4] = this.statusData[27]; this.activationBits[5] = this.statusData[26]; this.activationBits[6] = this.statusData[25]; this.activationBits[7] = this.statusData[24];
            // Each byte is computed independently. For example, input 0x0C with switch 0x0A gives
            // an error byte of 0x04 and an internal error byte of 0x02.
            this.errorBits[0] = this.GetErrorBits(this.inputBits[0], this.switchBits[0]); this.errorBits[1] = this.GetErrorBits(this.inputBits[1], this.switchBits[1]); this.errorBits[2] = this.GetErrorBits(this.inputBits[2], this.switchBits[2]); this.errorBits[3] = this.GetErrorBits(this.inputBits[3], this.switchBits[3]); this.errorBits[4] = this.GetErrorBits(this.inputBits[4], this.switchBits[4]); this.errorBits[5] = this.GetErrorBits(this.inputBits[5], this.switchBits[5]); this.errorBits[6] = this.GetErrorBits(this.inputBits[6], this.switchBits[6]); this.errorBits[7] = this.GetErrorBits(this.inputBits[7], this.switchBits[7]);
            this.internalErrorBits[0] = this.GetInternalErrorBits(this.inputBits[0], this.switchBits[0]); this.internalErrorBits[1] = this.GetInternalErrorBits(this.inputBits[1], this.switchBits[1]); this.internalErrorBits[2] = this.GetInternalErrorBits(this.inputBits[2], this.switchBits[2]); this.internalErrorBits[3] = this.GetInternalErrorBits(this.inputBits[3], this.switchBits[3]); this.internalErrorBits[4] = this.GetInternalErrorBits(this.inputBits[4], this.switchBits[4]); this.internalErrorBits[5] = this.GetInternalErrorBits(this.inputBits[5], this.switchBits[5]); this.internalErrorBits[6] = this.GetInternalErrorBits(this.inputBits[6], this.switchBits[6]); this.internalErrorBits[7] = this.GetInternalErrorBits(this.inputBits[7], this.switchBits[7]);

            // This must be computed before the copy below, which makes the status and config
            // groups equal and would turn the last two comparison groups true every time.
            ChecksumMatches =
                this.statusData[24] == this.statusData[32] && this.statusData[25] == this.statusData[33] && this.statusData[26] == this.statusData[34] && this.statusData[27] == this.statusData[35] && this.statusData[28] == this.statusData[36] && this.statusData[29] == this.statusData[37] && this.statusData[30] == this.statusData[38] && this.statusData[31] == this.statusData[39] &&
                this.statusData[24] == this.configData[33] && this.statusData[25] == this.configData[34] && this.statusData[26] == this.configData[35] && this.statusData[27] == this.configData[36] && this.statusData[28] == this.configData[37] && this.statusData[29] == this.configData[38] && this.statusData[30] == this.configData[39] && this.statusData[31] == this.configData[40] &&
                this.statusData[16] == this.configData[25] && this.statusData[17] == this.configData[26] && this.statusData[18] == this.configData[27] && this.statusData[19] == this.configData[28] && this.statusData[20] == this.configData[29] && this.statusData[21] == this.configData[30] && this.statusData[22] == this.configData[31] && this.statusData[23] == this.configData[32];

            // Copies statusData 16..23 into configData 25..32 and statusData 24..31 into
            // configData 33..40, so configData then matches the status read in both regions.
            this.configData[32] = this.statusData[23]; this.configData[31] = this.statusData[22]; this.configData[30] = this.statusData[21]; this.configData[29] = this.statusData[20]; this.configData[28] = this.statusData[19]; this.configData[27] = this.statusData[18]; this.configData[26] = this.statusData[17]; this.configData[25] = this.statusData[16];
            this.configData[40] = this.statusData[31]; this.configData[39] = this.statusData[30]; this.configData[38] = this.statusData[29]; this.configData[37] = this.statusData[28]; this.configData[36] = this.statusData[27]; this.configData[35] = this.statusData[26]; this.configData[34] = this.statusData[25]; this.configData[33] = this.statusData[24];

            // From here the receive queue holds only display entries. The definition and reading
            // lists still hold the earlier entries.
            this.receiveQueue.Clear();
            this.sendQueue.Clear();

            //SWITCH
            byte[][] frames = new byte[][] { new byte[] { 0 } };
            // Every display entry shares the same one-zero-byte frame and empty key array. Section
            // headers pass an extra resource string in the second text argument, while item
            // entries pass an empty string there.
            string[] noKeys = new string[0];
            this.receiveQueue.Add(new DeviceCommand(frames, 1, 1, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800768257)), ResourceStringTable.LoadString(-800783324), string.Empty, string.Empty, noKeys, string.Empty));
            SessionLog.Log(ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800768257)), 2);
            for (int i = 0; i < definitions.Count; i++) {
                DeviceCommand definition = definitions[i];
                // The mask comes from the first two hex characters of Keys[0]. For example,
                // Keys[0] "04" with SkipBytes 3 tests switchBits[2] & 0x04. A key shorter than two
                // characters or with non-hex characters throws, and the catch closes the device.
                byte mask = byte.Parse(definition.Keys[0].Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
                if ((this.switchBits[definition.SkipBytes - 1] & mask) == 0)
                    continue;

                this.receiveQueue.Add(new DeviceCommand(frames, 1, 1, definition.Title, string.Empty, string.Empty, string.Empty, noKeys, string.Empty));
                SessionLog.Log(definition.Title, 2);
            }
            //INPUT
            this.receiveQueue.Add(new DeviceCommand(frames, 1, 1, string.Empty, string.Empty, string.Empty, string.Empty, noKeys, string.Empty));
            // The blank entry just before this one separates the input section from the switch
            // section.
            this.receiveQueue.Add(new DeviceCommand(frames, 1, 1, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800667327)), ResourceStringTable.LoadString(-800783324), string.Empty, string.Empty, noKeys, string.Empty));
            SessionLog.Log(ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800667327)), 2);
            for (int i = 0; i < definitions.Count; i++) {
                DeviceCommand definition = definitions[i];
                byte mask = byte.Parse(definition.Keys[0].Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
                if ((this.inputBits[definition.SkipBytes - 1] & mask) == 0)
                    continue;

                this.receiveQueue.Add(new DeviceCommand(frames, 1, 1, definition.Title, string.Empty, string.Empty, string.Empty, noKeys, string.Empty));
                SessionLog.Log(definition.Title, 2);
            }
            //ERRORS
            bool headerAdded = false;
            // The error header and its blank separator are added only when the first matching
            // definition is found, so no header appears when no bits are set. Every match also
            // counts into CanErrorCount.
            for (int i = 0; i < definitions.Count; i++) {
                DeviceCommand definition = definitions[i];
                byte mask = byte.Parse(definition.Keys[0].Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
                if ((this.errorBits[definition.SkipBytes - 1] & mask) == 0)
                    continue;

                this.CanErrorCount++;
                if (!headerAdded) {
                    headerAdded = true;
                    this.receiveQueue.Add(new DeviceCommand(frames, 1, 1, string.Empty, string.Empty, string.Empty, string.Empty, noKeys, string.Empty));
                    this.receiveQueue.Add(new DeviceCommand(frames, 1, 1, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800667300)), ResourceStringTable.LoadString(-800783324), string.Empty, string.Empty, noKeys, string.Empty));
                    SessionLog.Log(ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800667300)), 2);
                }
                this.receiveQueue.Add(new DeviceCommand(frames, 1, 1, definition.Title, string.Empty, string.Empty, string.Empty, noKeys, string.Empty));
                SessionLog.Log(definition.Title, 2);
            }
            // The flag is reset so the internal error section can get its own header and
            // separator.
            headerAdded = false;
            for (int i = 0; i < definitions.Count; i++) {
                DeviceCommand definition = definitions[i];
                byte mask = byte.Parse(definition.Keys[0].Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
                if ((this.internalErrorBits[definition.SkipBytes - 1] & mask) == 0)
                    continue;

                this.InternalErrorCount++;
                if (!headerAdded) {
                    headerAdded = true;
                    this.receiveQueue.Add(new DeviceCommand(frames, 1, 1, string.Empty, string.Empty, string.Empty, string.Empty, noKeys, string.Empty));
                    this.receiveQueue.Add(new DeviceCommand(frames, 1, 1, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800667305)), ResourceStringTable.LoadString(-800783324), string.Empty, string.Empty, noKeys, string.Empty));
                    SessionLog.Log(ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800667305)), 2);
                }
                this.receiveQueue.Add(new DeviceCommand(frames, 1, 1, definition.Title, string.Empty, string.Empty, string.Empty, noKeys, string.Empty));
                SessionLog.Log(definition.Title, 2);
            }
            //ACTIVATION
            this.receiveQueue.Add(new DeviceCommand(frames, 1, 1, string.Empty, string.Empty, string.Empty, string.Empty, noKeys, string.Empty));
            // Unlike the two error sections, the activation section always gets a header, even
            // when no definition matches.
            this.receiveQueue.Add(new DeviceCommand(frames, 1, 1, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800667294)), ResourceStringTable.LoadString(-800783324), string.Empty, string.Empty, noKeys, string.Empty));
            SessionLog.Log(ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800667294)), 2);
            for (int i = 0; i < definitions.Count; i++) {
                DeviceCommand definition = definitions[i];
                byte mask = byte.Parse(definition.Keys[0].Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
                if ((this.activationBits[definition.SkipBytes - 1] & mask) == 0)
                    continue;

                this.receiveQueue.Add(new DeviceCommand(frames, 1, 1, definition.Title, string.Empty, string.Empty, string.Empty, noKeys, string.Empty));
                SessionLog.Log(definition.Title, 2);
            }

            // isConnected and OnConnected are reached only after every read, check and section has
            // succeeded without a cancel.
            if (dialog != null && dialog.IsEscapePressed()) throw new Exception(ResourceStringTable.LoadString(-800759542));
            this.isConnected = true;
            this.OnConnected();
        } catch (Exception ex) {
            // A cancel is recorded under its own failure reason. Every failure path then logs and ends
            // in CloseDevice(false).
            if (ex.Message == ResourceStringTable.LoadString(-800759542)) this.failureReason = ResourceStringTable.LoadString(-800758343);
            // Both the specific message and a general failure line are logged before the device is
            // closed.
            SessionLog.Log(ex.Message, 2);
            SessionLog.Log(ResourceStringTable.LoadString(-800758321), 1);
            this.CloseDevice(false);
        }
    }

    public override void Disconnect(bool showReason, bool force) {
        this.OnDisconnected(force);
    }

    /// <summary>
    /// Returns a new empty list on every call.
    /// </summary>
    public override List<PageRecord> ReadRecords() {
        return new List<PageRecord>();
    }

    public override void ClearFaults() { }

    /// <summary>
    /// In simulation or stop mode, Send waits 3 s and reports a canned result without contacting
    /// any module. The result succeeds with extra text only when the options contain the first
    /// marker.
    /// </summary>
    protected override void Send(DeviceCommand command) {
        if (SessionLog.SimulationMode || SessionLog.StopRequested) {
            Thread.Sleep(3000);
            if (command.Options.Contains(ResourceStringTable.LoadString(-800757880))) {
                this.ReportResult(true, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757885)), ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757858)) + ResourceStringTable.LoadString(-800757847));
                return;
            } else {
                this.ReportResult(false, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757885)), string.Empty);
                return;
            }
        }
        // The write marker is checked first, so a command whose options contain both markers is
        // only written.
        if (command.Options.Contains(ResourceStringTable.LoadString(-800667267))) {
            this.WriteConfiguration(command);
        } else if (command.Options.Contains(ResourceStringTable.LoadString(-800757853))) {
            this.ApplySelection(command);
        }
    }

    /// <summary>
    /// configData is replaced with bytes decoded from a stored hex string, and the frame below
    /// carries those bytes.
    /// </summary>
    void WriteConfiguration(DeviceCommand command) {
        this.configData = EcuHelpers.FromHexString(ResourceStringTable.LoadString(-800666809));
        Thread.Sleep(500);
        SessionLog.Log(ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800667033)), 2);

        SerialDevice4 device;
        // The frame is a length byte equal to the frame length minus one, then three fixed bytes,
        // then the config bytes. For example, 41 config bytes give a 45-byte frame with frame[0] =
        // 44. The cast wraps if the frame is longer than 256 bytes.
        byte[] frame = new byte[configData.Length + 4];
        frame[0] = (byte)(frame.Length - 1);
        frame[1] = 0x2E;
        frame[2] = 0x20;
        frame[3] = 0x23;
        for (int i = 0; i < this.configData.Length; i++) {
            frame[i + 4] = this.configData[i];
        }
        // A single command object is built once and executed against every activated module.
        DeviceCommand writeCommand = new DeviceCommand {
            Frames = new byte[][] { frame },
            SkipBytes = 1,
            MaxLength = 1,
            Title = ResourceStringTable.LoadString(-800768477),
            Options = ResourceStringTable.LoadString(-800794219),
            Protocol = string.Empty,
            Note = string.Empty,
            Keys = new string[] { string.Empty },
            Label = string.Empty,
            ResultCode = 1770
        };
        bool allWritten = true;
        // Only definitions whose bit is set in activationBits are written. The first two hex
        // characters of Options give the module address, and the rest of Options chooses between
        // two protocols.
        for (int i = 0; i < definitions.Count; i++) {
            DeviceCommand definition = definitions[i];
            byte mask = byte.Parse(definition.Keys[0].Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
            bool written = true;
            if ((this.activationBits[definition.SkipBytes - 1] & mask) != 0) {
                byte moduleAddress = byte.Parse(definition.Options.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
                string moduleType = definition.Options.Substring(2);
                if (moduleType == ResourceStringTable.LoadString(-800666579))
                    device = SerialDevice4.Create(ResourceStringTable.LoadString(-800756851), string.Empty, moduleAddress, this.readings, this.sendQueue);
                else
                    device = SerialDevice4.Create(ResourceStringTable.LoadString(-800756721), string.Empty, moduleAddress, this.readings, this.sendQueue);
                // A response shorter than 5 bytes marks this module and the whole batch as failed,
                // but the loop still goes on to the remaining modules.
                device.Execute(writeCommand, false);
                if (device.GetResponse().Length < 5) {
                    written = false;
                    allWritten = false;
                }

                // The 5 s pause follows each activated module whatever its outcome. The logged
                // line then puts one of two status texts after the definition title.
                Thread.Sleep(5000);
                if (written)
                    SessionLog.Log(ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800666851)) + ResourceStringTable.LoadString(-800756651) + definition.Title + ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800666840)) + ResourceStringTable.LoadString(-800666845), 2);
                else
                    SessionLog.Log(ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800666851)) + ResourceStringTable.LoadString(-800756651) + definition.Title + ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800666821)) + ResourceStringTable.LoadString(-800666845), 2);
            }
        }
        Thread.Sleep(1000);
        // writeSucceeded is set only when every activated module answered.
        this.writeSucceeded = allWritten;


        // The file name joins a prefix, a timestamp, the vehicle name and a suffix, then drops two
        // substrings. The target URL, method and credentials come from resource strings, and the
        // log text is sent as UTF-16 bytes from Encoding.Unicode.
        try {
            string fileName = ResourceStringTable.LoadString(-800783476) + DateTime.Now.ToString(ResourceStringTable.LoadString(-800783482)) + ResourceStringTable.LoadString(-800783447) + SessionLog.VehicleName + ResourceStringTable.LoadString(-800666826);
            fileName = fileName.Replace(ResourceStringTable.LoadString(-800756670), string.Empty).Replace(ResourceStringTable.LoadString(-800759328), string.Empty);
            FtpWebRequest request = (FtpWebRequest)WebRequest.Create(ResourceStringTable.LoadString(-800783428) + fileName);
            request.Method = ResourceStringTable.LoadString(-800783394);
            request.Credentials = new NetworkCredential(ResourceStringTable.LoadString(-800783383), ResourceStringTable.LoadString(-800783383));
            using (Stream stream = request.GetRequestStream()) {
                byte[] logBytes = System.Text.Encoding.Unicode.GetBytes(SessionLog.GetLogText());
                stream.Write(logBytes, 0, logBytes.Length);//write out log
            }
        } catch (Exception ex) { //ignore all exceptions for write out logs
            SessionLog.Log(ResourceStringTable.LoadString(-800783385) + ex.Message, 0);
        }

        // The message chosen depends on allWritten. The first argument is false in both branches.
        if (!allWritten)
            this.ReportResult(false, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757775)), string.Empty);
        else
            this.ReportResult(false, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757885)), string.Empty);
    }

    /// <summary>
    /// Covers MaxLength bytes starting at index SkipBytes - 1. Each byte keeps the bits outside the
    /// Keys[0] mask and ORs in the byte at index + 3 of the second frame. For example, value 0xA5,
    /// mask 0x0F and new bits 0x03 give 0xA0 | 0x03 = 0xA3.
    /// </summary>
    void ApplySelection(DeviceCommand command) {
        for (int index = command.SkipBytes - 1; index < command.SkipBytes + command.MaxLength - 1; index++) {
            byte value = 0;
            // Indexes past the end of configData read as 0 here.
            if (this.configData.Length > index)
                value = this.configData[index];
            byte newBits = command.Frames[1][index + 3];
            byte mask = byte.Parse(command.Keys[0].Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
            mask = (byte)(mask ^ 0xFF);
            value = (byte)(value & mask);
            value = (byte)(value | newBits);
            this.configData[index] = value;
        }
        this.ReportResult(false, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757885)), string.Empty);
    }

    /// <summary>
    /// Sets the bits that are set in input but clear in expected. For example, input 0x0C and
    /// expected 0x0A give 0x06 &amp; 0x0C = 0x04.
    /// </summary>
    byte GetErrorBits(byte input, byte expected) {
        byte result = input;
        result = (byte)(result ^ expected);
        result = (byte)(result & input);
        return result;
    }

    /// <summary>
    /// Sets the bits that are set in expected but clear in input. For example, input 0x0C and
    /// expected 0x0A give 0x06 &amp; 0x0A = 0x02.
    /// </summary>
    byte GetInternalErrorBits(byte input, byte expected) {
        byte result = input;
        result = (byte)(result ^ expected);
        result = (byte)(result & expected);
        return result;
    }

    /// <summary>
    /// Decodes from configData whatever data is passed, so values reflect Connect's read and any
    /// later ApplySelection or WriteConfiguration changes.
    /// </summary>
    public override string ReadValue(byte[] data, string format, int offset, int length, string[] keys) {
        return this.ExtractSegment(this.configData, format, offset, length, keys);
    }

    /// <summary>
    /// offset is 1-based. count is the smaller of length and the bytes left from offset. For
    /// example, 41 bytes with offset 34 and length 8 take bytes 33..40. An offset past the end
    /// makes count negative, and the array allocation then throws.
    /// </summary>
    public string ExtractSegment(byte[] data, string format, int offset, int length, string[] keys) {
        string result = string.Empty;
        offset--;
        int count = data.Length - offset;
        if (length < count)
            count = length;
        byte[] segment = new byte[count];
        for (int i = 0; i < segment.Length; i++) {
            segment[i] = data[i + offset];
        }
        result = this.DecodeValue(segment, format, keys);
        return result;
    }
}

/// <summary>
/// Wraps a DeviceCommand by reference, so the setters change the command that the caller and any
/// queue holding it also see.
/// </summary>
public sealed class EntryAccessor {
    DeviceCommand command;

    public EntryAccessor(DeviceCommand command) {
        this.command = command;
    }

    public string GetLocation() {
        return this.command.Title;
    }

    public void SetLocation(string location) {
        this.command.Title = location;
    }

    /// <summary>
    /// Joins the command's result, a fixed separator string and its Protocol text.
    /// </summary>
    public string GetFullKey() {
        return this.command.GetResult() + ResourceStringTable.LoadString(-800756651) + this.command.Protocol;
    }

    public void SetKey(string key) {
        this.command.SetResult(key);
    }

    public DeviceCommand GetEntry() {
        return this.command;
    }
}
