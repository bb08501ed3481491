/*
 * Talks to a control unit over a serial line at 4800 baud, or fills in canned data when
 * SessionLog.SimulationMode is on. Connect wakes the unit by sending its address one bit at a
 * time, about 200 ms per bit, by toggling RTS and the break state. It then checks the sync and
 * keyword bytes the unit returns, answers with a complement byte, and reads the first block.
 * Messages travel as blocks: a length byte, a title byte, data, and a trailing one-byte sum. Every
 * written byte must come back as an echo. After connecting, a keep-alive thread and a poll thread
 * share the link through isBusy, lastActivityTime, failureCount and isClosed, and run until
 * Disconnect or CloseDevice sets isClosed.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO.Ports;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// A reply whose title byte (index 1) is 0x09 is treated as an acknowledgement throughout this
/// class. Any other title marks a data block.
/// </summary>
public sealed class SerialDevice2 : SerialDevice4 {
    /// <summary>
    /// All four delays are in milliseconds against SessionLog.ElapsedMilliseconds. interByteDelay
    /// spaces written bytes in WriteByte, and pollDelay is used only by simulated polling.
    /// requestDelay spaces requests in SendBlock, and keepAliveInterval is the idle time before
    /// KeepAliveLoop sends ackCommand.
    /// </summary>
    int interByteDelay = 3;
    int pollDelay = 40;
    int requestDelay = 3;
    int keepAliveInterval = 350;
    /// <summary>
    /// Each request array starts with its own length byte, counting the length byte and the title
    /// but not the checksum that SendBlock appends. Here 2 covers 0x02 and 0x09, so the wire
    /// carries 0x02, 0x09, 0x0B.
    /// </summary>
    byte[] ackCommand = new byte[] { 0x02, 0x09 };
    /// <summary>
    /// ReadRecords uses this array as the fault reply in simulation, and ClearFaults replaces it.
    /// Its 22 bytes give a 2-byte header and four 5-byte entries.
    /// </summary>
    byte[] simulatedFaults = new byte[] { 
		0x15, 0xFC, 0x3C, 0x4B, 0x31, 0x73, 0x08, 0x0E, 0x47, 0x37, 0xA1, 0x93, 0x0E, 0x61, 0x3F, 0xA7, 0xAA, 0x02, 0x46, 0x51, 0xBC, 0xA0, 
	};
    byte[] readFaultsCommand = new byte[] { 
		0x02, 0x07
	};
    byte[] clearFaultsCommand = new byte[] { 
		0x02, 0x05
	};
    /// <summary>
    /// Holds 19 texts, indexed in ReadRecords by the low five bits of an entry's kind byte. Indexes
    /// 19 to 31 fall back to a default text.
    /// </summary>
    String[] faultDescriptions = new String[] { 
		ResourceCatalog.GetValue( ResourceStringTable.LoadString( -800777618 ) ), ResourceCatalog.GetValue( ResourceStringTable.LoadString( -800758269 ) ), ResourceCatalog.GetValue( ResourceStringTable.LoadString( -800758019 ) ), 
		ResourceCatalog.GetValue( ResourceStringTable.LoadString( -800758264 ) ), ResourceCatalog.GetValue( ResourceStringTable.LoadString( -800758236 ) ), ResourceCatalog.GetValue( ResourceStringTable.LoadString( -800758231 ) ), 
		ResourceCatalog.GetValue( ResourceStringTable.LoadString( -800777607 ) ), ResourceCatalog.GetValue( ResourceStringTable.LoadString( -800777612 ) ), ResourceCatalog.GetValue( ResourceStringTable.LoadString( -800777329 ) ), 
		ResourceCatalog.GetValue( ResourceStringTable.LoadString( -800758242 ) ), ResourceCatalog.GetValue( ResourceStringTable.LoadString( -800777318 ) ), ResourceCatalog.GetValue( ResourceStringTable.LoadString( -800777323 ) ), 
		ResourceCatalog.GetValue( ResourceStringTable.LoadString( -800777312 ) ), ResourceCatalog.GetValue( ResourceStringTable.LoadString( -800777285 ) ), ResourceCatalog.GetValue( ResourceStringTable.LoadString( -800777290 ) ), 
		ResourceCatalog.GetValue( ResourceStringTable.LoadString( -800777279 ) ), ResourceCatalog.GetValue( ResourceStringTable.LoadString( -800777252 ) ), ResourceCatalog.GetValue( ResourceStringTable.LoadString( -800777257 ) ), 
		ResourceCatalog.GetValue( ResourceStringTable.LoadString( -800777246 ) )
	};
    /// <summary>
    /// pollCommands go to sendQueue, which PollLoop runs each cycle. infoCommands go to
    /// receiveQueue, which Connect reads once after the link is up.
    /// </summary>
    public SerialDevice2( byte address, List<DeviceCommand> infoCommands,
		List<DeviceCommand> pollCommands ) {
        this.address = address;
        sendQueue = pollCommands;
        receiveQueue = infoCommands;
    }
    public override void Connect( WarningDialog dialog, bool probeOnly ) {
        int index, attempts;
        try {
            // failureCount counts consecutive failed blocks and is reset at the start of each
            // connection attempt.
            failureCount = 0;
            if ( !probeOnly ) {
                // Waits half a second in 100 ms steps so the user can cancel with Escape before
                // anything is sent.
                for ( index = 0; index < 5; index++ ) {
                    if ( dialog != null && dialog.IsEscapePressed() ) {
                        throw new Exception( ResourceStringTable.LoadString( -800759542 ) );
                    }
                    Thread.Sleep( 100 );
                }
            }
            // Simulation mode fills in the info values, starts polling without a port, and ends
            // there as a successful connect.
            if ( SessionLog.SimulationMode ) {
                byte[][] simulatedResponses = new byte[][] {
					new byte[] { 0x1A, 0xF6, 0x5F, 0x44, 0x35, 0x68, 0x5F, 0x5F, 0x41, 0x38, 0x5F, 0x5F, 0x41, 0x30, 0x34, 0x36, 0x34, 0x37, 0x33, 0x39, 0x38, 0x34, 0x33, 0x32, 0x39, 0x36, }, 
					new byte[] { 0x1A, 0xF6, 0x5F, 0x44, 0x35, 0x6D, 0x5F, 0x5F, 0x41, 0x44, 0x5F, 0x5F, 0x42, 0x30, 0x34, 0x36, 0x35, 0x33, 0x34, 0x37, 0x30, 0x34, 0x33, 0x39, 0x39, 0x37, 0x45, }, 
					new byte[] { 0x0E, 0xF6, 0x14, 0x07, 0x03, 0x16, 0x10, 0x10, 0x06, 0x00, 0x51, 0x71, 0x18, 0x16, 0x4E, }
				};
                // In simulation, info commands whose first frame byte is non-zero are all
                // formatted from the third canned reply. Commands whose first byte is zero get
                // ecuCode, as in the real path.
                Thread.Sleep( 2000 );
                SessionLog.Log( ResourceStringTable.LoadString( -800759548 ), 1 );
                ecuCode = ResourceStringTable.LoadString( -800767759 );
                index = 0;
                while ( index < receiveQueue.Count ) {
                    DeviceCommand command = receiveQueue[index];
                    if ( command.Frames[0][0] == 0 ) {
                        command.SetResult( ecuCode );
                    } else {
                        command.SetResult( FormatValue( simulatedResponses[2], command.Options, command.SkipBytes, command.MaxLength, command.Keys ) );
                    }
                    index = index + 1;
                }
                isClosed = false;
                isConnected = true;
                Thread simulationThread = new Thread( new ThreadStart( PollLoop ) );
                simulationThread.Priority = ThreadPriority.Highest;
                simulationThread.Start();
                OnConnected();
                return;
            }
            // Interface 4 needs a separate handshake, and a pause to let it settle, before the
            // serial port is opened.
            if ( AppSettings.InterfaceNumber() == 4 ) {
                EcuSerialSession.RunHandshake();
                Thread.Sleep( 500 );
            }
            try {
                // The port settings must be in place before Open, because the handshake below
                // drives the RTS and break lines directly.
                port = new SerialPort( AppSettings.DeviceName(), 4800, Parity.None, 8, StopBits.One );
                port.WriteBufferSize = 2;
                port.ReceivedBytesThreshold = 1000;
                port.Handshake = Handshake.None;
                port.Open();
                SessionLog.Log( ResourceStringTable.LoadString( -800758841 ), 1 );
            } catch ( Exception ex ) {
                failureReason = ex.Message;
                SessionLog.Log( ex.Message, 1 );
                throw new Exception( ResourceStringTable.LoadString( -800758671 ) );
            }
            if ( dialog != null && dialog.IsEscapePressed() ) {
                throw new Exception( ResourceStringTable.LoadString( -800759542 ) );
            }
            // A probe makes a single wake-up attempt. A full connect makes three, with a 2.5 s
            // pause between them.
            attempts = 3;
            if ( probeOnly ) {
                attempts = 1;
            }
            while ( attempts > 0 ) {
                try {
                    // BitArray yields the address bits lowest first, so they are sent in that
                    // order after the start period.
                    BitArray bits = new BitArray( new byte[] { address } );
                    lastActivityTime = SessionLog.ElapsedMilliseconds();
                    port.ReadTimeout = 1;
                    SessionLog.Log( ResourceStringTable.LoadString( -800772679 ), 1 );
                    // Index -1 is the start period, with break on. Indexes 0 to 7 set break for a
                    // 0 bit and clear it for a 1 bit. The line is released afterwards as the stop
                    // period, so the address takes nine 200 ms periods, about 1.8 s.
                    for ( int bit = -1; bit < bits.Length; bit++ ) {
                        if ( bit == -1 ) {
                            port.RtsEnable = true;
                            port.BreakState = true;
                        } else {
                            port.RtsEnable = !bits[bit];
                            port.BreakState = !bits[bit];
                        }
                        // Sleeps coarsely until 130 ms, then spins until exactly 200 ms have
                        // passed, so each edge lands close to 200 ms after the previous one.
                        while ( lastActivityTime + 130 > SessionLog.ElapsedMilliseconds() ) {
                            Thread.Sleep( 10 );
                        }
                        do {
                        } while ( lastActivityTime + 200 > SessionLog.ElapsedMilliseconds() );
                        lastActivityTime = SessionLog.ElapsedMilliseconds();
                    }
                    port.RtsEnable = false;
                    port.BreakState = false;

                    // Discards whatever the toggling left in the input buffer before the sync byte
                    // is read. Any error from the read is ignored.
                    try {
                        port.ReadExisting();
                    } catch ( Exception ) {
                    }
                    // The one-second timeout lets the unit answer the wake-up. A missing byte
                    // throws a timeout into the retry handler.
                    port.ReadTimeout = 1000;
                    lastActivityTime = SessionLog.ElapsedMilliseconds();
                    SessionLog.Log( ResourceStringTable.LoadString( -800772667 ), 1 );
                    // The check byte is compared on its low seven bits only. For example, bytes
                    // summing to 0x1C5 leave 0xC5 in the byte sum, which becomes 0x45 after
                    // masking; a received 0xC5 also masks to 0x45 and passes.
                    byte checksum = 0;
                    byte sync = (byte) port.ReadByte();
                    checksum += sync;

                    if ( sync != 0x55 ) {
                        SessionLog.Log( ResourceStringTable.LoadString( -800772637 ), 1 );
                        throw new Exception( ResourceStringTable.LoadString( -800772835 ) );
                    }
                    byte keyword1 = (byte) port.ReadByte();
                    checksum += keyword1;
                    byte keyword2 = (byte) port.ReadByte();
                    checksum += keyword2;
                    byte keyword3 = (byte) port.ReadByte();
                    checksum += keyword3;
                    byte keyword4 = (byte) port.ReadByte();
                    checksum += keyword4;
                    byte check = (byte) port.ReadByte();
                    byte rawCheck = check;
                    check &= 0x7F;
                    checksum &= 0x7F;
                    if ( check != checksum ) {
                        SessionLog.Log( ResourceStringTable.LoadString( -800772816 ), 1 );
                        throw new Exception( ResourceStringTable.LoadString( -800772770 ) );
                    }
                    // ecuCode keeps the unmasked check byte, so it shows exactly what the unit
                    // sent.
                    ecuCode = EcuHelpers.ToHexString( new byte[] {
						keyword1, keyword2, keyword3, keyword4, rawCheck
					} );
                    SessionLog.Log( ResourceStringTable.LoadString( -800758380 ) + ecuCode, 2 );
                    // The unit is answered with the bitwise complement of the second keyword, for
                    // example 0x8A gives 0x75. WriteByte also checks the echo of this byte.
                    byte complement = (byte) ~
					keyword2;
                    lastActivityTime = SessionLog.ElapsedMilliseconds();
                    WriteByte( complement );
                    // The first block the unit sends after the complement must arrive with a valid
                    // sum, or the attempt counts as failed.
                    ReadBlock();
                    attempts = 0;
                } catch ( Exception ) {
                    // The break line is released so that a failed attempt does not leave the line
                    // held low before the retry.
                    port.BreakState = false;
                    attempts--;
                    if ( attempts == 0 ) {
                        throw new Exception( ResourceStringTable.LoadString( -800737999 ) );
                    }
                    if ( dialog != null && dialog.IsEscapePressed() ) {
                        throw new Exception( ResourceStringTable.LoadString( -800759542 ) );
                    }
                    Thread.Sleep( 2500 );
                }
            }
            SessionLog.Log( ResourceStringTable.LoadString( -800758391 ), 1 );
            // A probe only checks that the unit answers. It closes again without starting threads
            // or reading info commands.
            if ( probeOnly ) {
                CloseDevice( false );
                return ;
            }
            if ( dialog != null && dialog.IsEscapePressed() ) {
                throw new Exception( ResourceStringTable.LoadString( -800759542 ) );
            }
            // Both worker threads run until isClosed becomes true, so the flag is cleared
            // before they start; otherwise they would exit at once.
            Thread keepAliveThread = new Thread( new ThreadStart( KeepAliveLoop ) );
            keepAliveThread.Priority = ThreadPriority.Highest;
            isClosed = false;
            keepAliveThread.Start();
            Thread pollThread = new Thread( new ThreadStart( PollLoop ) );
            pollThread.Priority = ThreadPriority.Highest;
            pollThread.Start();
            index = 0;
            // Both threads are already running here, so these reads go through Exchange and take
            // the link in turn with them.
            while ( index < receiveQueue.Count ) {
                DeviceCommand command = receiveQueue[index];
                if ( command.Frames[0][0] == 0 ) {
                    command.SetResult( ecuCode );
                } else {
                    command.SetResult( ReadValue( command.Frames[0], command.Options, command.SkipBytes, command.MaxLength, command.Keys ) );
                }
                index++;
            }
            isConnected = true;
            OnConnected();
        } catch ( Exception ex ) {
            // Known error messages are mapped to user-facing failure reasons. Any other message
            // leaves failureReason as it was.
            if ( ex.Message == ResourceStringTable.LoadString( -800759542 ) ) {
                failureReason = ResourceStringTable.LoadString( -800758343 );
            }
            if ( ex.Message == ResourceStringTable.LoadString( -800737999 ) ) {
                failureReason = ResourceStringTable.LoadString( -800772763 );
            }
            SessionLog.Log( ex.Message, 2 );
            SessionLog.Log( ResourceStringTable.LoadString( -800758321 ), 1 );
            // The error message decides how CloseDevice is called. Cancellation, a port that cannot be
            // opened, and a failed wake-up pass false; any other error passes true.
            CloseDevice( ex.Message != ResourceStringTable.LoadString( -800737999 ) && ex.Message != ResourceStringTable.LoadString( -800758671 ) && ex.Message != ResourceStringTable.LoadString( -800759542 ) );
        }
    }
    /// <summary>
    /// isClosed is set first so both loops stop before the port is closed, and the 500 ms pause
    /// lets them finish any exchange in progress.
    /// </summary>
    public override void Disconnect( bool showReason, bool force ) {
        if ( isClosed ) {
            return ;
        }
        SessionLog.Log( ResourceStringTable.LoadString( -800758319 ) + ( showReason ? ResourceStringTable.LoadString( -800758300 ) : String.Empty ), 1 );
        // In simulation, a non-forced disconnect only logs and keeps the simulated session
        // running.
        if ( SessionLog.SimulationMode && !force ) {
            return ;
        }
        isClosed = true;
        isConnected = false;
        Thread.Sleep( 500 );
        if ( port != null ) {
            if ( port.IsOpen ) {
                try {
                    port.Close();
                    SessionLog.Log( ResourceStringTable.LoadString( -800758524 ), 1 );
                } catch ( Exception ex ) {
                    SessionLog.Log( ResourceStringTable.LoadString( -800758482 ) + ex.Message, 1 );
                }
                SessionLog.Log( ResourceStringTable.LoadString( -800758439 ), 1 );
                SessionLog.Log( ResourceStringTable.LoadString( -800756651 ), 1 );
            }
        }
        OnDisconnected( force );
    }
    /// <summary>
    /// Returns null when the reply lacks the fault title 0xFC or is shorter than two bytes, and a
    /// list, possibly empty, otherwise.
    /// </summary>
    public override List<PageRecord> ReadRecords() {
        List<PageRecord> records = new List<PageRecord>();
        byte[] response;
        if ( SessionLog.SimulationMode ) {
            response = simulatedFaults;
        } else {
            response = Exchange( readFaultsCommand );
        }
        if ( response.Length < 2 || response[1] != 0xFC ) {
            SessionLog.Log( ResourceStringTable.LoadString( -800758411 ), 1 );
            return null;
        }
        // Entries are 5 bytes from index 2: byte 0 is the label, byte 1 the kind and byte 4 the
        // level, while bytes 2 and 3 are not read. With 22 bytes, i takes 2, 7, 12 and 17. The
        // cleared reply of 2 bytes gives a bound of -1, so no entries are read.
        for ( Int32 i = 2; i < response.Length - 3; i += 5 ) {
            try {
                PageRecord record = new PageRecord();
                record.Label = EcuHelpers.ToHexString( new byte[] {
					response[i]
				} ).Replace( ResourceStringTable.LoadString( -800756651 ), String.Empty );
                record.Kind = response[i + 1];
                record.Level = response[i + 4];
                record.Remark = String.Empty;
                record.Code = String.Empty;
                record.Comment = String.Empty;
                record.Note = EcuHelpers.ToHexString( new byte[] {
					response[i]
				} ).Replace( ResourceStringTable.LoadString( -800756651 ), String.Empty );
                String description = ResourceCatalog.GetValue( ResourceStringTable.LoadString( -800777367 ) );
                // For example, kind 0xA3 selects text 3 and sets bits 0x80 and 0x20. Code then
                // holds two flag texts joined by the separator.
                if ( ( record.Kind & 0x1F ) < faultDescriptions.Length ) {
                    description = faultDescriptions[record.Kind & 0x1F];
                }
                record.Remark = description;
                record.Tag = record.Tag + ResourceCatalog.GetValue( ResourceStringTable.LoadString( -800777372 ) ) + ResourceStringTable.LoadString( -800756651 ) + description + ResourceStringTable.LoadString( -800777345 );
                String flags = String.Empty;
                if ( ( record.Kind & 0x80 ) != 0 ) {
                    flags = flags + ResourceCatalog.GetValue( ResourceStringTable.LoadString( -800777080 ) );
                }
                if ( ( record.Kind & 0x40 ) != 0 ) {
                    flags = flags + ( flags.Length > 0 ? ResourceStringTable.LoadString( -800777085 ) : String.Empty ) + ResourceCatalog.GetValue( ResourceStringTable.LoadString( -800777059 ) );
                }
                if ( ( record.Kind & 0x20 ) != 0 ) {
                    flags = flags + ( flags.Length > 0 ? ResourceStringTable.LoadString( -800777085 ) : String.Empty ) + ResourceCatalog.GetValue( ResourceStringTable.LoadString( -800758198 ) );
                }
                record.Code = flags;
                record.Tag = record.Tag + ResourceCatalog.GetValue( ResourceStringTable.LoadString( -800777048 ) ) + ResourceStringTable.LoadString( -800756651 ) + flags + ResourceStringTable.LoadString( -800777345 );
                record.Tag = record.Tag + ResourceCatalog.GetValue( ResourceStringTable.LoadString( -800777053 ) ) + ResourceStringTable.LoadString( -800756651 ) + record.Level + ResourceStringTable.LoadString( -800777345 );
                record.Comment = String.Concat( record.Level );
                records.Add( record );
            } catch ( Exception ) {
                SessionLog.Log( ResourceStringTable.LoadString( -800772469 ), 0 );
            }
        }
        return records;
    }
    /// <summary>
    /// Sends the clear-faults command. In simulation it empties the stored list by replacing it
    /// with a bare two-byte header.
    /// </summary>
    public override void ClearFaults() {
        if ( SessionLog.SimulationMode ) {
            simulatedFaults = new byte[] {
				0x02, 0xFC
			};
            return ;
        }
        // The clear only counts as confirmed when the reply carries the acknowledgement title.
        // Otherwise a warning is logged and nothing is thrown.
        byte[] response = Exchange( clearFaultsCommand );
        if ( response.Length < 2 || response[1] != 0x09 ) {
            SessionLog.Log( ResourceStringTable.LoadString( -800758192 ), 1 );
        }
    }
    /// <summary>
    /// In simulation nothing is sent. After 3 s the result depends only on whether Options contains
    /// a given text.
    /// </summary>
    protected override void Send( DeviceCommand command ) {
        if ( SessionLog.SimulationMode ) {
            Thread.Sleep( 3000 );
            if ( command.Options.Contains( ResourceStringTable.LoadString( -800757880 ) ) ) {
                ReportResult( true, ResourceCatalog.GetValue( ResourceStringTable.LoadString( -800757885 ) ), ResourceCatalog.GetValue( ResourceStringTable.LoadString( -800757858 ) ) + ResourceStringTable.LoadString( -800757847 ) );
            } else {
                ReportResult( false, ResourceCatalog.GetValue( ResourceStringTable.LoadString( -800757885 ) ), String.Empty );
            }
            return ;
        }
        RunCommand( command );
    }
    /// <summary>
    /// Sends the first frame, and sends any further frames only after it is acknowledged, with
    /// fixed pauses. With more than two frames, each later frame follows 2 s after the previous
    /// one. With exactly two, the second waits 8 s. A single frame is followed by a 9 s wait.
    /// </summary>
    void RunCommand( DeviceCommand command ) {
        byte[] response = Exchange( command.Frames[0] );
        // An empty reply means SendBlock failed. The failure is reported and the method pauses 1.8
        // s before returning.
        if ( response.Length == 0 || ( response.Length > 1 && response[1] != 0x09 ) ) {
            String message = String.Empty;
            ReportResult( false, ResourceCatalog.GetValue( ResourceStringTable.LoadString( -800757775 ) ), message );
            Thread.Sleep( 1800 );
            return ;
        }
        if ( command.Frames.Length > 2 ) {
            for ( Int32 i = 1; i < command.Frames.Length; i++ ) {
                Thread.Sleep( 2000 );
                Exchange( command.Frames[i] );
            }
        } else if ( command.Frames.Length == 2 ) {
            for ( Int32 i = 1; i < command.Frames.Length; i++ ) {
                Thread.Sleep( 6000 );
                Thread.Sleep( 2000 );
                Exchange( command.Frames[i] );
            }
        } else {
            Thread.Sleep( 9000 );
        }
        ReportResult( false, ResourceCatalog.GetValue( ResourceStringTable.LoadString( -800757885 ) ), String.Empty );
    }
    /// <summary>
    /// Runs one request and decodes the joined reply. A failed exchange yields an empty array,
    /// which FormatValue turns into an empty string.
    /// </summary>
    public override String ReadValue( byte[] frame, string options, int skipBytes, int maxLength, string[] keys ) {
        byte[] response = Exchange( frame );
        return FormatValue( response, options, skipBytes, maxLength, keys );
    }
    /// <summary>
    /// Returns the first block whole, including its length and title bytes, followed by payload
    /// from any later blocks. An empty result means the first SendBlock failed.
    /// </summary>
    byte[] Exchange( byte[] request ) {
        byte[] response;
        List<byte> result = new List<byte>();
        try {
            // isBusy gives one thread at a time the link, either polling or keep-alive.
            TakePort( );
            response = SendBlock( request );
            for ( Int32 i = 0; i < response.Length; i++ ) {
                result.Add( response[i] );
            }
            // While the unit replies with a data block and not an acknowledgement, it is asked for
            // the next block with the ack command, up to 10 more blocks. Each block's payload is
            // added without its length and title bytes or its last byte. A block without a title
            // byte ends the exchange.
            for ( Int32 retries = 10; response.Length > 1 && response[1] != 0x09 && retries > 0; retries-- ) {
                response = SendBlock( ackCommand );
                // Trace: a first block r0..r4 followed by a data block s0..s3 leaves r0..r3 and
                // then s2, because r4 is dropped and bytes from index 2 up to, but not including,
                // the last are added.
                if ( response.Length > 1 && response[1] != 0x09 && result.Count > 0 ) {
                    result.RemoveAt( result.Count - 1 );
                }
                if ( response.Length > 2 ) {
                    for ( Int32 i = 2; i < response.Length - 1; i++ ) {
                        result.Add( response[i] );
                    }
                }
            }
        } finally {
            isBusy = false;
        }
        return result.ToArray();
    }
    /// <summary>
    /// Returns the reply block without its trailing sum, or an empty array on any failure. It never
    /// throws.
    /// </summary>
    byte[] SendBlock( byte[] request ) {
        try {
            byte checksum = 0;
            // requestDelay spaces a new request after the last byte received, measured from
            // lastActivityTime, which holds the time of the last line activity.
            while ( SessionLog.ElapsedMilliseconds() < lastActivityTime + requestDelay ) {
                Thread.Sleep( 1 );
            }
            // The sum is the byte-wise total of every request byte, wrapping at 256. For the ack
            // request, 0x02 + 0x09 gives 0x0B.
            byte first = request[0];
            WriteByte( first );
            checksum = ( byte ) ( checksum + first );
            for ( Int32 i = 1; i < request.Length; i++ ) {
                WriteByte( request[i] );
                checksum += request[i];
            }
            WriteByte( checksum );
            byte[] response = ReadBlock();
            // A good block resets the run of failures, so only consecutive failures count toward
            // closing.
            failureCount = 0;
            return response;
        } catch ( Exception ex ) {
            // Timeouts are only counted while connected. After more than two in a row, the link is
            // treated as lost and CloseDevice(true) is called.
            if ( !isClosed ) {
                SessionLog.Log( ex.Message + ResourceStringTable.LoadString( -800778020 ), 1 );
                // failureCount is tested before it is incremented. Failures that find 0, 1 or 2
                // only log, and the one that finds 3 calls CloseDevice(true).
                if ( failureCount > 2 ) {
                    isBusy = false;
                    SessionLog.Log( ResourceStringTable.LoadString( -800778026 ), 1 );
                    CloseDevice( true );
                }
                failureCount++;
            }
            isBusy = false;
            return new byte[0];
        }
    }
    /// <summary>
    /// skipBytes is counted after index 0. For example, with 4 data bytes and skipBytes 1, decoding
    /// starts at index 2. With maxLength 1, only data[2] is passed to DecodeValue. Data no longer
    /// than the adjusted skip gives an empty string.
    /// </summary>
    public String FormatValue( byte[] data, string options, int skipBytes, int maxLength, string[] keys ) {
        String result = String.Empty;
        skipBytes++;
        if ( data.Length <= skipBytes ) {
            return result;
        }
        Int32 count = data.Length - skipBytes;
        if ( maxLength < count ) {
            count = maxLength;
        }
        byte[] value = new byte[count];
        for ( Int32 i = 0; i < value.Length; i++ ) {
            value[i] = data[i + skipBytes];
        }
        result = DecodeValue( value, options, keys );
        return result;
    }
    void WriteByte( byte value ) {
        // Busy-waits without sleeping, because a 3 ms gap is shorter than a sleep's usual
        // granularity.
        while ( SessionLog.ElapsedMilliseconds() < lastActivityTime + interByteDelay ) {
            // wait
        }
        port.Write( new byte[] {
			value
		}, 0, 1 );
        lastActivityTime = SessionLog.ElapsedMilliseconds();
        SessionLog.Log( ResourceStringTable.LoadString( -800772419 ) + EcuHelpers.ToHexString( value ), 0 );
        // The line returns every written byte, so each write is followed by one read. A read
        // timeout throws out of WriteByte and the caller treats it as a failure.
        byte echo = ( byte ) port.ReadByte();
        // An echo that arrives more than 15 ms late sets warningCountdown to 25.
        if ( lastActivityTime + 15 < SessionLog.ElapsedMilliseconds() ) {
            warningCountdown = 25;
        }
        if ( value != echo ) {
            SessionLog.Log( ResourceStringTable.LoadString( -800772406 ) + EcuHelpers.ToHexString( echo ), 0 );
            throw new Exception( ResourceStringTable.LoadString( -800772394 ) );
        }
    }
    /// <summary>
    /// Reads a length byte L, then L - 1 bytes into a block of L, then one sum byte. Example: 0x03,
    /// 0x10, 0x20 followed by 0x33 returns { 0x03, 0x10, 0x20 }.
    /// </summary>
    byte[] ReadBlock() {
        byte[] block;
        byte checksum = 0;
        byte length = ( byte ) port.ReadByte();
        checksum += length;
        block = new byte[( Int32 ) length];
        block[0] = length;
        length--;
        Int32 i;
        for ( i = 0; i < length; i++ ) {
            block[i + 1] = ( byte ) port.ReadByte();
            checksum += block[i + 1];
        }
        byte received = ( byte ) port.ReadByte();
        // Updating lastActivityTime here lets requestDelay and keepAliveInterval count from the
        // end of the last reply.
        lastActivityTime = SessionLog.ElapsedMilliseconds();
        SessionLog.Log( ResourceStringTable.LoadString( -800772358 ) + EcuHelpers.ToHexString( block ), 0 );
        // Both sums are bytes, so the comparison is modulo 256 over the length byte and all block
        // bytes.
        if ( checksum != received ) {
            SessionLog.Log( ResourceStringTable.LoadString( -800772597 ) + EcuHelpers.ToHexString( received ) + ResourceStringTable.LoadString( -800772571 ), 0 );
            throw new Exception( ResourceStringTable.LoadString( -800772547 ) + EcuHelpers.ToHexString( received ) + ResourceStringTable.LoadString( -800772571 ) );
        }
        return block;
    }
    /// <summary>
    /// Every 50 ms it checks whether PollPeriod has passed since the start of the last cycle and
    /// the link is free. Then it runs each enabled poll command once, in list order.
    /// </summary>
    void PollLoop() {
        SessionLog.Log( ResourceStringTable.LoadString( -800778177 ), 1 );
        while ( !isClosed ) {
            Thread.Sleep( 50 );
            // In simulation no port exists, so the missing port is ignored there.
            if ( port == null || !port.IsOpen ) {
                if ( !SessionLog.SimulationMode ) {
                    SessionLog.Log( ResourceStringTable.LoadString( -800778176 ), 1 );
                    return ;
                }
            }
            if ( SessionLog.ElapsedMilliseconds() > SessionLog.LastPollTime + SessionLog.PollPeriod && !isBusy ) {
                SessionLog.LastPollTime = SessionLog.ElapsedMilliseconds();
                if ( !SessionLog.SendPollCommands ) {
                    Thread.Sleep( 100 );
                } else {
                    Int32 i;
                    for ( i = 0; i < sendQueue.Count; i++ ) {
                        DeviceCommand command = sendQueue[i];
                        if ( command.Enabled ) {
                            if ( SessionLog.SimulationMode ) {
                                byte[][] samples = new byte[][] {
									new byte[] { 0x04, 0xFB, 0x00, 0x91 }, 
									new byte[] { 0x04, 0xFB, 0x00, 0xC6 }, 
									new byte[] { 0x04, 0xFB, 0x00, 0x0F }, 
									new byte[] { 0x04, 0xFB, 0x00, 0x5C }, 
									new byte[] { 0x04, 0xFB, 0x00, 0xE5 }, 
									new byte[] { 0x04, 0xFB, 0x00, 0x80 }, 
									new byte[] { 0x06, 0x5A, 0x99, 0x20, 0x03, 0x07, 0x13 }
								};
                                // The random value stands only for commands that match none of the
                                // cases below. Three-byte frames pick a sample by their third
                                // byte, where 1 to 6 map in order and any other value uses the
                                // sixth.
                                command.SetResult( random.Next( 0, 100 ) + String.Empty );
                                if ( command.Frames[0].Length == 3 ) {
                                    switch ( command.Frames[0][2] ) {
                                    case 1:
                                        command.SetResult( FormatValue( samples[0], command.Options, command.SkipBytes, command.MaxLength, command.Keys ) );
                                        break;
                                    case 2:
                                        command.SetResult( FormatValue( samples[1], command.Options, command.SkipBytes, command.MaxLength, command.Keys ) );
                                        break;
                                    case 3:
                                        command.SetResult( FormatValue( samples[2], command.Options, command.SkipBytes, command.MaxLength, command.Keys ) );
                                        break;
                                    case 4:
                                        command.SetResult( FormatValue( samples[3], command.Options, command.SkipBytes, command.MaxLength, command.Keys ) );
                                        break;
                                    case 5:
                                        command.SetResult( FormatValue( samples[4], command.Options, command.SkipBytes, command.MaxLength, command.Keys ) );
                                        break;
                                    case 6:
                                        command.SetResult( FormatValue( samples[5], command.Options, command.SkipBytes, command.MaxLength, command.Keys ) );
                                        break;
                                    default:
                                        command.SetResult( FormatValue( samples[5], command.Options, command.SkipBytes, command.MaxLength, command.Keys ) );
                                        break;
                                    }
                                } else if ( command.Options.StartsWith( ResourceStringTable.LoadString( -800777010 ) ) ) {
                                    command.SetResult( FormatValue( samples[0], command.Options, command.SkipBytes, command.MaxLength, command.Keys ) );
                                }
                                Thread.Sleep( pollDelay );
                            } else {
                                command.SetResult( ReadValue( command.Frames[0], command.Options, command.SkipBytes, command.MaxLength, command.Keys ) );
                                // A close during the read, such as from repeated failures in
                                // SendBlock, stops the loop at once instead of finishing the list.
                                if ( isClosed ) {
                                    SessionLog.Log( ResourceStringTable.LoadString( -800778122 ), 1 );
                                    return ;
                                }
                            }
                        }
                    }
                    if ( SessionLog.AdaptivePolling && SessionLog.Samples.Count > 0 ) {
                        SessionLog.CurrentSample().AddSample( SessionLog.ElapsedMilliseconds() );
                    }
                    isUpdated = true;
                    // duration runs from the cycle's start because LastPollTime was set before the
                    // commands ran.
                    int duration = SessionLog.ElapsedMilliseconds() - SessionLog.LastPollTime;
                    if ( duration > SessionLog.MaxPollDuration ) {
                        SessionLog.MaxPollDuration = duration;
                    }
                    // Without adaptive polling, both steps leave MaxPollDuration equal to this
                    // cycle's duration. For example, a 120 ms cycle sets PollPeriod to 120, so the
                    // next cycle starts at the first 50 ms check after that. With adaptive
                    // polling, MaxPollDuration only grows and PollPeriod is not changed here.
                    if ( !SessionLog.AdaptivePolling ) {
                        if ( duration < SessionLog.MaxPollDuration ) {
                            SessionLog.MaxPollDuration = duration;
                        }
                        SessionLog.PollPeriod = SessionLog.MaxPollDuration;
                    }
                }
            }
        }
        SessionLog.Log( ResourceStringTable.LoadString( -800777830 ), 1 );
    }
    /// <summary>
    /// Runs only on a real connection and keeps the unit awake while nothing else uses the link.
    /// </summary>
    void KeepAliveLoop() {
        SessionLog.Log( ResourceStringTable.LoadString( -800777813 ), 1 );
        while ( !isClosed ) {
            Thread.Sleep( 10 );
            if ( port == null || !port.IsOpen ) {
                SessionLog.Log( ResourceStringTable.LoadString( -800777796 ), 1 );
                return ;
            }
            // Any exchange, including polling, moves lastActivityTime forward. Keep-alives are
            // therefore sent only when the link has been quiet for over 350 ms.
            if ( SessionLog.ElapsedMilliseconds() > lastActivityTime + keepAliveInterval && !isBusy ) {
                byte[] response = Exchange( ackCommand );
                // Only an exact 0x02, 0x09 reply counts as a good keep-alive. Anything else is
                // logged.
                if ( response.Length < 2 || ( response[0] != 0x02 || response[1] != 0x09 ) ) {
                    SessionLog.Log( ResourceStringTable.LoadString( -800777792 ), 1 );
                    // An empty reply here means SendBlock failed. This check closes the device
                    // once failureCount exceeds 1, which is earlier than SendBlock's own limit.
                    if ( response.Length == 0 && failureCount > 1 ) {
                        SessionLog.Log( ResourceStringTable.LoadString( -800777751 ), 1 );
                        CloseDevice( true );
                    }
                }
            }
        }
        SessionLog.Log( ResourceStringTable.LoadString( -800777733 ), 1 );
    }
}
