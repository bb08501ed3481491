using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Base for serial diagnostic devices; subclasses supply command building, polling and sending over
/// the shared port and queues.
/// </summary>
public abstract class SerialDevice4
{
	protected byte address;

	protected bool isConnected;

	protected bool isClosed;

	protected bool isBusy;

	/// <summary>
	/// Held while a thread waits for isBusy to clear and sets it, so only one thread takes the port.
	/// </summary>
	private readonly object busyLock = new object();

	protected int lastActivityTime;

	protected List<DeviceCommand> sendQueue;

	protected List<DeviceCommand> receiveQueue;

	protected bool isUpdated = true;

	protected int failureCount;

	protected int readIntervalMs;

	protected int warningCountdown;

	protected List<string> messages = new List<string>();

	protected string ecuCode = string.Empty;

	protected string failureReason = string.Empty;

	protected string commandResponse = string.Empty;

	protected bool writeSucceeded = true;

	protected Random random = new Random();

	protected SerialPort port;

	/// <summary>
	/// Single-bit masks indexed by bit position, so bitMasks[3] is 8.
	/// </summary>
	protected byte[] bitMasks = new byte[8] { 1, 2, 4, 8, 16, 32, 64, 128 };

	/// <summary>
	/// Decimal powers of ten indexed by exponent, covering 10^0 to 10^9; powersOfTen[4] is 10000.
	/// </summary>
	protected decimal[] powersOfTen = new decimal[10]
	{
		new decimal(1),
		new decimal(10),
		new decimal(100),
		new decimal(1000),
		new decimal(10000),
		new decimal(100000),
		new decimal(1000000),
		new decimal(10000000),
		new decimal(100000000),
		new decimal(1000000000)
	};

	protected DeviceCommand currentCommand;

	protected bool isReady;

	private ScanStatusHandler connectedHandler;

	private ProgressHandler disconnectedHandler;

	private RowChangedHandler commandStartedHandler;

	private RowChangedHandler commandResultHandler;

	public abstract string ReadValue(byte[] frame, string format, int skipBytes, int maxLength, string[] keys);

	public abstract void Connect(WarningDialog dialog, bool probeOnly);

	public abstract void Disconnect(bool showReason, bool force);

	public abstract List<PageRecord> ReadRecords();

	public abstract void ClearFaults();

	protected abstract void Send(DeviceCommand command);

	/// <summary>
	/// Waits until no other thread uses the port, then takes it by setting isBusy; the caller
	/// clears isBusy when its exchange ends.
	/// </summary>
	protected void TakePort()
	{
		lock (busyLock)
		{
			while (isBusy)
			{
				Thread.Sleep(1);
			}
			isBusy = true;
		}
	}

	/// <summary>
	/// Makes the session class for an interface: the interface text, and for some interfaces the
	/// interface number, pick the class (see README). Returns null for an unknown interface. It does no
	/// I/O.
	/// </summary>
	public static SerialDevice4 Create(string interfaceText, string variant, byte address, List<DeviceCommand> infoCommands, List<DeviceCommand> paramCommands)
	{
		int interfaceNumber = AppSettings.InterfaceNumber();
		if (interfaceText == ResourceStringTable.LoadString(-800760199))
		{
			if (interfaceNumber == 4)
			{
				return new PlcClient(address, infoCommands, paramCommands);
			}
			return new SerialDevice2(address, infoCommands, paramCommands);
		}
		if (interfaceText == ResourceStringTable.LoadString(-800760172))
		{
			return new SerialDeviceReader(address, infoCommands, paramCommands);
		}
		if (interfaceText == ResourceStringTable.LoadString(-800760107))
		{
			if (interfaceNumber == 1)
			{
				return new SerialDeviceClient(address, infoCommands, paramCommands);
			}
			if (interfaceNumber == 4)
			{
				return new SerialDevice3(address, infoCommands, paramCommands);
			}
			return new SerialPortSession(address, infoCommands, paramCommands);
		}
		if (interfaceText == ResourceStringTable.LoadString(-800759904))
		{
			if (interfaceNumber >= 4)
			{
				return new SerialLink(address, infoCommands, paramCommands, variant);
			}
			return new SerialSession(address, infoCommands, paramCommands);
		}
		if (interfaceText == ResourceStringTable.LoadString(-800756851))
		{
			return new SerialSession(address, infoCommands, paramCommands);
		}
		if (interfaceText == ResourceStringTable.LoadString(-800756721))
		{
			return new SerialReader(address, infoCommands, paramCommands);
		}
		return null;
	}

	public void Attach(ProgressHandler handler)
	{
		disconnectedHandler = handler;
	}

	public void Attach(ScanStatusHandler handler)
	{
		connectedHandler = handler;
	}

	public void Attach(RowChangedHandler handler)
	{
		commandStartedHandler = handler;
	}

	public void AttachStatusHandler(RowChangedHandler handler)
	{
		commandResultHandler = handler;
	}

	/// <summary>
	/// Starts the interactive connect on its own thread. The dialog only serves Escape; the
	/// session closes it through the connected or closed notification.
	/// </summary>
	public void Attach(WarningDialog dialog)
	{
		new Thread(() => Connect(dialog, false)).Start();
	}

	/// <summary>
	/// Raised once the session is up.
	/// </summary>
	protected void OnConnected()
	{
		ScanStatusHandler handler = connectedHandler;
		if (handler != null)
		{
			handler(this, new ScanEventArgs());
		}
	}

	/// <summary>
	/// Raised as the last step of closing the session; force is true for a close the user asked for.
	/// </summary>
	protected void OnDisconnected(bool force)
	{
		ProgressHandler handler = disconnectedHandler;
		if (handler != null)
		{
			handler(this, new ScanEventArgs2(force));
		}
	}

	/// <summary>
	/// Raised when a command or test has finished; needsAnswer asks the user to acknowledge it.
	/// </summary>
	protected void ReportResult(bool needsAnswer, string title, string detail)
	{
		RowChangedHandler handler = commandResultHandler;
		if (handler != null)
		{
			handler(this, new ResultEventArgs(needsAnswer, title, detail));
		}
	}

	/// <summary>
	/// Ends the session; showReason only adds the reason to the log.
	/// </summary>
	public void CloseDevice(bool showReason)
	{
		Disconnect(showReason, false);
	}

	/// <summary>
	/// Why the last connect failed.
	/// </summary>
	public string GetFailureReason()
	{
		return failureReason;
	}

	/// <summary>
	/// Turns a reply's data window into display text. The hex format (LoadString(-800794219), or
	/// the raw format LoadString(-800756627)) gives EcuHelpers.ToHexString; keys "MMEE text" give
	/// the text of the first key whose mask MM leaves EE of the first byte, or of the last key; up to
	/// four bytes are an unsigned big-endian number with as many decimals as the format's number
	/// (0 to 9) says; longer printable data is text, and anything else hex.
	/// </summary>
	public string DecodeValue(byte[] data, string format, string[] keys)
	{
		if (data.Length == 0)
		{
			return string.Empty;
		}
		if (format == ResourceStringTable.LoadString(-800794219) || format == ResourceStringTable.LoadString(-800756627))
		{
			return EcuHelpers.ToHexString(data);
		}
		if (keys != null && keys.Length > 0 && keys[0].Length >= 4)
		{
			for (int i = 0; i < keys.Length; i++)
			{
				byte mask = byte.Parse(keys[i].Substring(0, 2), NumberStyles.HexNumber);
				byte expected = byte.Parse(keys[i].Substring(2, 2), NumberStyles.HexNumber);
				if ((data[0] & mask) == expected || i == keys.Length - 1)
				{
					return keys[i].Substring(4);
				}
			}
		}
		if (data.Length <= 4)
		{
			decimal value = 0;
			foreach (byte b in data)
			{
				value = value * 256 + b;
			}
			int decimals = EcuHelpers.ToIntOrZero(format);
			if (decimals < 0 || decimals >= powersOfTen.Length)
			{
				decimals = 0;
			}
			return (value / powersOfTen[decimals]).ToString("F" + decimals, CultureInfo.InvariantCulture);
		}
		foreach (byte b in data)
		{
			if (b < 0x20 || (b & bitMasks[7]) != 0)
			{
				return EcuHelpers.ToHexString(data);
			}
		}
		return Encoding.ASCII.GetString(data);
	}

	/// <summary>
	/// Opens, reads the identification and closes again, on the calling thread.
	/// </summary>
	public void ReadIdentification()
	{
		Connect(null, true);
	}

	/// <summary>
	/// Runs the one-shot connect that sends command after the identification and keeps its reply
	/// for GetResponse; flag chooses the adapter's multi-frame mode where a class has one.
	/// </summary>
	public void Execute(DeviceCommand command, bool flag)
	{
		currentCommand = command;
		isReady = flag;
		Connect(null, true);
	}

	/// <summary>
	/// Runs one clear or adjust command: the first row handler hears of it at once, and the
	/// command goes out on its own thread, which ends in ReportResult.
	/// </summary>
	public void StartCommand(DeviceCommand command)
	{
		RowChangedHandler handler = commandStartedHandler;
		if (handler != null)
		{
			handler(this, new ResultEventArgs(false, command.Title, string.Empty));
		}
		new Thread(() => Send(command)).Start();
	}

	public string GetResponse()
	{
		return commandResponse;
	}

	public bool IsConnected()
	{
		return isConnected;
	}

	public bool IsUpdated()
	{
		return isUpdated;
	}

	public void SetUpdated(bool value)
	{
		isUpdated = value;
	}

	public string GetEcuCode()
	{
		return ecuCode;
	}

	public int GetWarningCountdown()
	{
		return warningCountdown;
	}

	public void SetWarningCountdown(int value)
	{
		warningCountdown = value;
	}
}
