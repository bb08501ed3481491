/*
 * Runs a device link over a serial adapter that takes text lines, or fakes the link when
 * SessionLog.SimulationMode is set. Connect sets up the adapter with a fixed series of text
 * commands and stores the cleaned identification reply in ecuCode. It answers the startup commands
 * once, then starts PollLoop and, on a real link only, KeepAliveLoop. All binary exchanges go
 * through SendFrame, which takes the port, updates lastActivityTime and clears isBusy. The loops
 * read isBusy and lastActivityTime to time their work and stop once Disconnect or CloseDevice sets
 * isClosed. ExtractPayload cuts reply bytes down for DecodeValue, and ReadRecords turns a fault
 * reply into PageRecord entries.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;

public sealed class PlcClient : SerialDevice4
{
	/// <summary>
	/// Milliseconds PollLoop sleeps after each command it answers in simulation.
	/// </summary>
	private int simulatedCommandDelay;

	/// <summary>
	/// Milliseconds without an exchange, measured from lastActivityTime, after which KeepAliveLoop
	/// sends keepAliveFrame.
	/// </summary>
	private int keepAliveInterval;

	private byte[] keepAliveFrame;

	/// <summary>
	/// ReadRecords returns this in simulation. ClearFaults replaces it with {2, 252}, which passes
	/// the header check but holds no records, so later reads give an empty list.
	/// </summary>
	private byte[] simulatedFaultResponse;

	private byte[] readFaultsFrame;

	private byte[] clearFaultsFrame;

	/// <summary>
	/// Indexed by the low five bits of a record's Kind. With 19 names, indexes 19 to 31 fall back
	/// to a default name in ReadRecords.
	/// </summary>
	private string[] faultTypeNames;

	/// <summary>
	/// startupCommands go into receiveQueue, which Connect answers once. monitoredCommands go into
	/// sendQueue, which PollLoop repeats every round.
	/// </summary>
	public PlcClient(byte address, List<DeviceCommand> startupCommands, List<DeviceCommand> monitoredCommands)
	{
		simulatedCommandDelay = 40;
		keepAliveInterval = 350;
		keepAliveFrame = new byte[2] { 2, 9 };
		simulatedFaultResponse = new byte[22]
		{
			21, 252, 60, 75, 49, 115, 8, 14, 71, 55,
			161, 147, 14, 97, 63, 167, 170, 2, 70, 81,
			188, 160
		};
		readFaultsFrame = new byte[2] { 2, 7 };
		clearFaultsFrame = new byte[2] { 2, 5 };
		faultTypeNames = new string[19]
		{
			ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777618)), ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800758269)), ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800758019)), ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800758264)), ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800758236)), ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800758231)), ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777607)), ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777612)), ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777329)), ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800758242)),
			ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777318)), ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777323)), ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777312)), ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777285)), ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777290)), ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777279)), ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777252)), ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777257)), ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777246))
		};
		// Used only in the setup line built at the address step of Connect, as hex text.
		this.address = address;
		sendQueue = monitoredCommands;
		receiveQueue = startupCommands;
	}

	public override void Connect(WarningDialog dialog, bool probeOnly)
	{
		try
		{
			// Waits 500 ms in 100 ms steps and checks for Escape at each step, so the user can
			// cancel before any port work.
			for (int i = 0; i < 5; i++)
			{
				if (dialog != null && dialog.IsEscapePressed())
				{
					throw new Exception(ResourceStringTable.LoadString(-800759542));
				}
				Thread.Sleep(100);
			}
			if (SessionLog.SimulationMode)
			{
				// Only the third entry is used, as the reply for startup commands that need device
				// data.
				byte[][] simulatedResponses = new byte[3][]
				{
					new byte[]
					{
						26, 246, 95, 68, 53, 104, 95, 95, 65, 56,
						95, 95, 65, 48, 52, 54, 52, 55, 51, 57,
						56, 52, 51, 50, 57, 54
					},
					new byte[]
					{
						26, 246, 95, 68, 53, 109, 95, 95, 65, 68,
						95, 95, 66, 48, 52, 54, 53, 51, 52, 55,
						48, 52, 51, 57, 57, 55, 69
					},
					new byte[]
					{
						14, 246, 20, 7, 3, 22, 16, 16, 6, 0,
						81, 113, 24, 22, 78
					}
				};
				Thread.Sleep(2000);
				SessionLog.Log(ResourceStringTable.LoadString(-800759548), 1);
				ecuCode = ResourceStringTable.LoadString(-800767759);
				for (int i = 0; i < receiveQueue.Count; i++)
				{
					DeviceCommand command = receiveQueue[i];
					// A first frame whose first byte is 0 marks a command answered with ecuCode
					// instead of a device reply.
					if (command.Frames[0][0] == 0)
					{
						command.SetResult(ecuCode);
					}
					else
					{
						command.SetResult(ExtractPayload(simulatedResponses[2], command.Options, command.SkipBytes, command.MaxLength, command.Keys));
					}
				}
				isClosed = false;
				isConnected = true;
				Thread simulatedPollThread = new Thread(new ThreadStart(PollLoop));
				simulatedPollThread.Priority = ThreadPriority.Highest;
				simulatedPollThread.Start();
				OnConnected();
				// The simulated connect ends here as a success, with the poll thread running.
				return;
			}
			else
			{
				try
				{
					// Opens the port as 8 data bits, no parity, one stop bit, with device name and
					// baud rate from AppSettings.
					port = new SerialPort(AppSettings.DeviceName(), AppSettings.BaudRate(), Parity.None, 8, StopBits.One);
					port.WriteBufferSize = 2;
					port.ReceivedBytesThreshold = 1000;
					port.Handshake = Handshake.None;
					port.NewLine = ResourceStringTable.LoadString(-800773887);
					port.Open();
					SessionLog.Log(ResourceStringTable.LoadString(-800758841), 1);
					SessionLog.Log(ResourceStringTable.LoadString(-800664047), 1);
					// The first reply gets 5000 ms. Every read after it gets 3000 ms, set at the
					// line after the check.
					port.ReadTimeout = 5000;
					port.WriteLine(ResourceStringTable.LoadString(-800759040));
					SessionLog.Log(ResourceStringTable.LoadString(-800664013), 1);
					// Setup fails unless the first reply contains the expected marker text.
					string text = ReadResponse();
					if (!text.Contains(ResourceStringTable.LoadString(-800783244)))
					{
						SessionLog.Log(ResourceStringTable.LoadString(-800663969), 1);
						throw new Exception(ResourceStringTable.LoadString(-800663969));
					}
					port.ReadTimeout = 3000;
					// SendText only logs a reply that lacks its marker, so a failed step here does
					// not stop setup. Only the checks on the first reply and the echo do that.
					SendText(ResourceStringTable.LoadString(-800758611));
					SendText(ResourceStringTable.LoadString(-800758600));
					SendText(ResourceStringTable.LoadString(-800777466) + EcuHelpers.ToHexString(address));
					SendText(ResourceStringTable.LoadString(-800667640));
					SendText(ResourceStringTable.LoadString(-800777219));
					SendText(ResourceStringTable.LoadString(-800667644));
					SendText(ResourceStringTable.LoadString(-800667626));
					SendText(ResourceStringTable.LoadString(-800667615));
					SendText(ResourceStringTable.LoadString(-800667588));
					SendText(ResourceStringTable.LoadString(-800667593));
					SendText(ResourceStringTable.LoadString(-800667580));
					string identification = SendText(ResourceStringTable.LoadString(-800667554));
					// Sends the same command as the step before the identification and removes a
					// separator from the reply. The reply must then still contain the command
					// text, or setup fails.
					string echo = SendText(ResourceStringTable.LoadString(-800667593)).Replace(ResourceStringTable.LoadString(-800756651), string.Empty);
					if (!echo.Contains(ResourceStringTable.LoadString(-800667593)))
					{
						throw new Exception(ResourceStringTable.LoadString(-800777408));
					}
					// Strips a fixed set of substrings, including the reply terminator and the
					// port's newline, from the identification reply to get ecuCode.
					ecuCode = identification.Replace(ResourceStringTable.LoadString(-800667543), string.Empty).Replace(ResourceStringTable.LoadString(-800667550), string.Empty).Replace(ResourceStringTable.LoadString(-800667525), string.Empty)
						.Replace(ResourceStringTable.LoadString(-800667532), string.Empty)
						.Replace(ResourceStringTable.LoadString(-800667251), string.Empty)
						.Replace(ResourceStringTable.LoadString(-800778218), string.Empty)
						.Replace(ResourceStringTable.LoadString(-800773887), string.Empty)
						.Replace(ResourceStringTable.LoadString(-800667258), string.Empty);
					try
					{
						// Round-trips ecuCode through hex to normalise it. If it is not valid hex,
						// the empty catch keeps the stripped text as it is.
						ecuCode = EcuHelpers.ToHexString(EcuHelpers.FromHexString(ecuCode));
					}
					catch (Exception)
					{
					}
					SessionLog.Log(ResourceStringTable.LoadString(-800758380) + ecuCode, 2);
				}
				catch (Exception ex)
				{
					SessionLog.Log(ex.Message, 1);
					// Every setup error is replaced by this one fixed message. The outer catch
					// compares against it, so CloseDevice then receives false.
					throw new Exception(ResourceStringTable.LoadString(-800758671));
				}
				SessionLog.Log(ResourceStringTable.LoadString(-800758391), 1);
				if (dialog != null && dialog.IsEscapePressed())
				{
					throw new Exception(ResourceStringTable.LoadString(-800759542));
				}
				// The keep-alive thread starts before the poll thread. Both run until isClosed
				// becomes true, so it is reset to false first.
				Thread keepAliveThread = new Thread(new ThreadStart(KeepAliveLoop));
				keepAliveThread.Priority = ThreadPriority.Highest;
				isClosed = false;
				keepAliveThread.Start();
				Thread pollThread = new Thread(new ThreadStart(PollLoop));
				pollThread.Priority = ThreadPriority.Highest;
				pollThread.Start();
				// These reads run after both threads have started. They go through SendFrame and
				// TakePort like the loops, so they share the port with them.
				for (int i = 0; i < receiveQueue.Count; i++)
				{
					DeviceCommand command = receiveQueue[i];
					if (command.Frames[0][0] == 0)
					{
						command.SetResult(ecuCode);
					}
					else
					{
						command.SetResult(ReadValue(command.Frames[0], command.Options, command.SkipBytes, command.MaxLength, command.Keys));
					}
				}
				isConnected = true;
				OnConnected();
			}
		}
		catch (Exception ex)
		{
			SessionLog.Log(ex.Message, 2);
			SessionLog.Log(ResourceStringTable.LoadString(-800758321), 1);
			// Passes false only when the message equals the fixed setup-failure text. An Escape
			// cancel or any other error passes true.
			CloseDevice(ex.Message != ResourceStringTable.LoadString(-800758671));
		}
	}

	/// <summary>
	/// Disconnects. Setting isClosed to true is what makes PollLoop and KeepAliveLoop leave
	/// their loops. Nothing happens if it is already true, and in simulation nothing changes unless
	/// force is set.
	/// </summary>
	public override void Disconnect(bool showReason, bool force)
	{
		if (isClosed)
		{
			return;
		}
		SessionLog.Log(ResourceStringTable.LoadString(-800758319) + (showReason ? ResourceStringTable.LoadString(-800758300) : string.Empty), 1);
		if (SessionLog.SimulationMode && !force)
		{
			return;
		}
		isClosed = true;
		isConnected = false;
		// Both loops check isClosed every 10 or 50 ms, so this pause lets them see it before the
		// closing command takes the port.
		Thread.Sleep(500);
		if (port != null && port.IsOpen)
		{
			// The closing command waits for an exchange that is still running.
			TakePort();
			try
			{
				// The port is closed and isBusy cleared even if the closing command throws. The
				// outer catch then logs the error.
				try { SendText(ResourceStringTable.LoadString(-800758519)); } finally { port.Close(); isBusy = false; }
				SessionLog.Log(ResourceStringTable.LoadString(-800758524), 1);
			}
			catch (Exception ex)
			{
				SessionLog.Log(ResourceStringTable.LoadString(-800758482) + ex.Message, 1);
			}
			SessionLog.Log(ResourceStringTable.LoadString(-800758439), 1);
			SessionLog.Log(ResourceStringTable.LoadString(-800756651), 1);
		}
		// Reached on every path past the simulation check, including when the port is null or
		// already closed.
		OnDisconnected(force);
	}

	/// <summary>
	/// Returns null when the reply is shorter than two bytes or its second byte is not 252.
	/// Otherwise each 5-byte group from index 2 becomes one record, and the last byte never starts
	/// a group. The 22-byte simulated reply gives groups at 2, 7, 12 and 17, so four records.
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
			response = SendFrame(readFaultsFrame);
		}
		if (response.Length < 2 || response[1] != 252)
		{
			SessionLog.Log(ResourceStringTable.LoadString(-800758411), 1);
			return null;
		}
		for (int i = 2; i < response.Length - 1; i += 5)
		{
			PageRecord record = new PageRecord();
			byte[] labelBytes = new byte[1];
			labelBytes[0] = response[i];
			// Label and Note both come from the group's first byte. The second byte is Kind and
			// the fifth is Level, and the third and fourth are not read.
			record.Label = EcuHelpers.ToHexString(labelBytes).Replace(ResourceStringTable.LoadString(-800756651), string.Empty);
			record.Kind = response[i + 1];
			record.Level = response[i + 4];
			record.Remark = string.Empty;
			record.Code = string.Empty;
			record.Comment = string.Empty;
			byte[] noteBytes = new byte[1];
			noteBytes[0] = response[i];
			record.Note = EcuHelpers.ToHexString(noteBytes).Replace(ResourceStringTable.LoadString(-800756651), string.Empty);
			string faultType = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777367));
			// For example, Kind 0xA3 gives index 0x03, and bits 0x80 and 0x20 add two flag labels
			// joined by the separator.
			if ((record.Kind & 0x1F) < faultTypeNames.Length)
			{
				faultType = faultTypeNames[record.Kind & 0x1F];
			}
			record.Remark = faultType;
			// Tag is appended to its existing value, not replaced.
			record.Tag = record.Tag + ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777372)) + ResourceStringTable.LoadString(-800756651) + faultType + ResourceStringTable.LoadString(-800777345);
			string flags = string.Empty;
			if ((record.Kind & 0x80) != 0)
			{
				flags += ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777080));
			}
			if ((record.Kind & 0x40) != 0)
			{
				flags = flags + ((flags.Length > 0) ? ResourceStringTable.LoadString(-800777085) : string.Empty) + ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777059));
			}
			if ((record.Kind & 0x20) != 0)
			{
				flags = flags + ((flags.Length > 0) ? ResourceStringTable.LoadString(-800777085) : string.Empty) + ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800758198));
			}
			record.Code = flags;
			record.Tag = record.Tag + ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777048)) + ResourceStringTable.LoadString(-800756651) + flags + ResourceStringTable.LoadString(-800777345);
			record.Tag = record.Tag + ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800777053)) + ResourceStringTable.LoadString(-800756651) + record.Level + ResourceStringTable.LoadString(-800777345);
			// Comment holds Level as decimal text, for example "7".
			record.Comment = "" + record.Level;
			records.Add(record);
		}
		return records;
	}

	public override void ClearFaults()
	{
		if (SessionLog.SimulationMode)
		{
			simulatedFaultResponse = new byte[2] { 2, 252 };
		}
		else
		{
			byte[] response = SendFrame(clearFaultsFrame);
			// A reply whose second byte is not 9 is only logged. Nothing is retried or thrown.
			if (response.Length < 2 || response[1] != 9)
			{
				SessionLog.Log(ResourceStringTable.LoadString(-800758192), 1);
			}
		}
	}

	/// <summary>
	/// In simulation it waits 3 s and reports success only when Options contain a given string.
	/// Otherwise it reports failure with the same result text.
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
		}
		else
		{
			SendCommandFrames(command);
		}
	}

	/// <summary>
	/// Sends the first frame. An empty reply, or a reply longer than one byte whose second byte is
	/// not 9, reports failure and waits 1.8 s. A one-byte reply counts as accepted.
	/// </summary>
	private void SendCommandFrames(DeviceCommand command)
	{
		byte[] response = SendFrame(command.Frames[0]);
		if (response.Length == 0 || (response.Length > 1 && response[1] != 9))
		{
			string text = string.Empty;
			this.ReportResult(false, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757775)), text);
			Thread.Sleep(1800);
		}
		else
		{
			// With three frames, frames 1 and 2 each follow a 2 s pause. With two frames, the
			// second follows 8 s in total. With one frame the method waits 9 s. The final report
			// passes false with a different text from the rejection.
			if (command.Frames.Length > 2)
			{
				for (int i = 1; i < command.Frames.Length; i++)
				{
					Thread.Sleep(2000);
					SendFrame(command.Frames[i]);
				}
			}
			else if (command.Frames.Length == 2)
			{
				for (int i = 1; i < command.Frames.Length; i++)
				{
					Thread.Sleep(6000);
					Thread.Sleep(2000);
					SendFrame(command.Frames[i]);
				}
			}
			else
			{
				Thread.Sleep(9000);
			}
			this.ReportResult(false, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757885)), string.Empty);
		}
	}

	public override string ReadValue(byte[] frame, string options, int skipBytes, int maxLength, string[] keys)
	{
		byte[] response = SendFrame(frame);
		return ExtractPayload(response, options, skipBytes, maxLength, keys);
	}

	/// <summary>
	/// Appends one sum byte to the frame, sends the request as a hex text line and parses the reply
	/// as hex. Only the reply text before the first CR, LF or '&gt;' is parsed.
	/// </summary>
	private byte[] Transmit(byte[] frame)
	{
		byte[] request = new byte[frame.Length + 1];
		byte checksum = 0;
		for (int i = 0; i < frame.Length; i++)
		{
			request[i] = frame[i];
			// Byte addition wraps modulo 256 in the default unchecked context. keepAliveFrame {2,
			// 9} is sent as {2, 9, 11}, and {200, 100} would get 44.
			checksum += frame[i];
		}
		request[request.Length - 1] = checksum;
		port.WriteLine(EcuHelpers.ToHexString(request));
		SessionLog.Log(ResourceStringTable.LoadString(-800777992) + EcuHelpers.ToHexString(request), 0);
		string reply = ReadResponse();
		int lineEnd;
		for (lineEnd = 0; lineEnd < reply.Length && (reply[lineEnd] != '\r' && reply[lineEnd] != '\n' && reply[lineEnd] != '>'); lineEnd++)
		{
		}
		string line = reply.Substring(0, lineEnd);
		return EcuHelpers.FromHexString(line);
	}

	/// <summary>
	/// Stamps lastActivityTime before and after the exchange, which holds off KeepAliveLoop. On any
	/// error it returns an empty array.
	/// </summary>
	private byte[] SendFrame(byte[] frame)
	{
		byte[] result = null;
		try
		{
			TakePort();
			lastActivityTime = SessionLog.ElapsedMilliseconds();
			result = Transmit(frame);
			lastActivityTime = SessionLog.ElapsedMilliseconds();
			isBusy = false;
			return result;
		}
		catch (Exception ex)
		{
			// Errors only trigger CloseDevice while the link is still meant to be up. Either way an empty
			// array is returned, and callers test its length.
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

	public string ExtractPayload(byte[] data, string options, int skipBytes, int maxLength, string[] keys)
	{
		// The increment always skips one extra leading byte. With skipBytes 1 and data {4, 251, 0,
		// 145}, copying starts at index 2: two bytes, or fewer if maxLength is smaller.
		skipBytes++;
		if (data.Length > skipBytes)
		{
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
			return this.DecodeValue(value, options, keys);
		}
		// Also the result for the empty array SendFrame returns after a failed exchange.
		return string.Empty;
	}

	/// <summary>
	/// Writes a text line and returns the whole reply up to the terminator. A reply without the
	/// expected marker is only logged.
	/// </summary>
	private string SendText(string line)
	{
		port.WriteLine(line);
		SessionLog.Log(ResourceStringTable.LoadString(-800777026) + line, 0);
		string text = ReadResponse();
		SessionLog.Log(ResourceStringTable.LoadString(-800778194) + text, 0);
		if (!text.Contains(ResourceStringTable.LoadString(-800777995)))
		{
			SessionLog.Log(ResourceStringTable.LoadString(-800778226) + line + ResourceStringTable.LoadString(-800778234), 0);
		}
		return text;
	}

	/// <summary>
	/// Builds the reply one byte at a time, each byte cast to a char, until the text ends with the
	/// terminator string. If no byte arrives within ReadTimeout, ReadByte throws TimeoutException.
	/// </summary>
	private string ReadResponse()
	{
		string text = string.Empty;
		while (!text.EndsWith(ResourceStringTable.LoadString(-800778218)))
		{
			text += (char)port.ReadByte();
		}
		SessionLog.Log(ResourceStringTable.LoadString(-800778194) + text, 0);
		return text;
	}

	/// <summary>
	/// Starts a round when more than PollPeriod ms have passed since LastPollTime and isBusy is
	/// false. In simulation it goes on with no open port.
	/// </summary>
	private void PollLoop()
	{
		SessionLog.Log(ResourceStringTable.LoadString(-800778177), 1);
		SessionLog.LastPollTime = 0;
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
				// Set at the start of the round, so the duration worked out below covers the whole
				// round.
				SessionLog.LastPollTime = SessionLog.ElapsedMilliseconds();
				// With SendPollCommands off, rounds still reset LastPollTime but send nothing.
				if (!SessionLog.SendPollCommands)
				{
					Thread.Sleep(100);
					continue;
				}
				for (int i = 0; i < sendQueue.Count; i++)
				{
					DeviceCommand command = sendQueue[i];
					if (!command.Enabled)
					{
						continue;
					}
					if (SessionLog.SimulationMode)
					{
						byte[][] responses = new byte[7][]
						{
							new byte[4] { 4, 251, 0, 145 },
							new byte[4] { 4, 251, 0, 198 },
							new byte[4] { 4, 251, 0, 15 },
							new byte[4] { 4, 251, 0, 92 },
							new byte[4] { 4, 251, 0, 229 },
							new byte[4] { 4, 251, 0, 128 },
							new byte[7] { 6, 90, 153, 32, 3, 7, 19 }
						};
						// Each enabled command first gets a random value from 0 to 99. It is
						// replaced only when the first frame is three bytes long or Options start
						// with a given prefix. A third frame byte from 1 to 6 picks responses[0]
						// to [5], and any other value uses [5].
						command.SetResult(string.Concat(random.Next(0, 100)));
						if (command.Frames[0].Length == 3)
						{
							if (command.Frames[0][2] == 1)
							{
								command.SetResult(ExtractPayload(responses[0], command.Options, command.SkipBytes, command.MaxLength, command.Keys));
							}
							else if (command.Frames[0][2] == 2)
							{
								command.SetResult(ExtractPayload(responses[1], command.Options, command.SkipBytes, command.MaxLength, command.Keys));
							}
							else if (command.Frames[0][2] == 3)
							{
								command.SetResult(ExtractPayload(responses[2], command.Options, command.SkipBytes, command.MaxLength, command.Keys));
							}
							else if (command.Frames[0][2] == 4)
							{
								command.SetResult(ExtractPayload(responses[3], command.Options, command.SkipBytes, command.MaxLength, command.Keys));
							}
							else if (command.Frames[0][2] == 5)
							{
								command.SetResult(ExtractPayload(responses[4], command.Options, command.SkipBytes, command.MaxLength, command.Keys));
							}
							else if (command.Frames[0][2] == 6)
							{
								command.SetResult(ExtractPayload(responses[5], command.Options, command.SkipBytes, command.MaxLength, command.Keys));
							}
							else
							{
								command.SetResult(ExtractPayload(responses[5], command.Options, command.SkipBytes, command.MaxLength, command.Keys));
							}
						}
						else if (command.Options.StartsWith(ResourceStringTable.LoadString(-800777010)))
						{
							command.SetResult(ExtractPayload(responses[0], command.Options, command.SkipBytes, command.MaxLength, command.Keys));
						}
						Thread.Sleep(simulatedCommandDelay);
						continue;
					}
					// A failed exchange can call CloseDevice from SendFrame. The isClosed check
					// then ends the loop before the next command.
					command.SetResult(ReadValue(command.Frames[0], command.Options, command.SkipBytes, command.MaxLength, command.Keys));
					if (isClosed)
					{
						SessionLog.Log(ResourceStringTable.LoadString(-800778122), 1);
						return;
					}
				}
				if (SessionLog.AdaptivePolling && SessionLog.Samples.Count > 0)
				{
					SessionLog.CurrentSample().AddSample(SessionLog.ElapsedMilliseconds());
				}
				// Set after every finished round, including empty ones, though not after rounds
				// skipped while SendPollCommands is off.
				isUpdated = true;
				// MaxPollDuration rises to any longer round. With AdaptivePolling off it is also
				// lowered to the current round, so PollPeriod follows the last round: with max 300
				// and a 200 ms round, both become 200. With AdaptivePolling on, PollPeriod is not
				// changed here.
				int duration = (int)(SessionLog.ElapsedMilliseconds() - SessionLog.LastPollTime);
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
	/// Started only on a real link. It checks every 10 ms and sends keepAliveFrame once
	/// lastActivityTime is more than keepAliveInterval ms old and the port is not busy. The reply
	/// is expected to have 9 as its second byte.
	/// </summary>
	private void KeepAliveLoop()
	{
		SessionLog.Log(ResourceStringTable.LoadString(-800777813), 1);
		while (!this.isClosed)
		{
			Thread.Sleep(10);
			if (this.port == null || !this.port.IsOpen)
			{
				SessionLog.Log(ResourceStringTable.LoadString(-800777796), 1);
				return;
			}
			if (SessionLog.ElapsedMilliseconds() > lastActivityTime + keepAliveInterval && !this.isBusy)
			{
				// SendFrame restamps lastActivityTime, so the next keep-alive waits another full
				// interval.
				byte[] response = this.SendFrame(keepAliveFrame);
				if (response.Length < 2 || response[1] != 9)
				{
					SessionLog.Log(ResourceStringTable.LoadString(-800777792), 1);
					// Only an empty reply, meaning a failed exchange, with failureCount above 1
					// triggers CloseDevice. A wrong reply is just logged.
					if (response.Length == 0 && failureCount > 1)
					{
						SessionLog.Log(ResourceStringTable.LoadString(-800777751), 1);
						this.CloseDevice(true);
					}
				}
			}
		}
		SessionLog.Log(ResourceStringTable.LoadString(-800777733), 1);
	}
}
