using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Windows.Forms;

/// <summary>
/// Base for serial diagnostic devices; subclasses supply command building, polling and sending over
/// the shared port and queues.
/// </summary>
public abstract class SerialDevice4
{
	protected byte mode;

	protected bool isOpen;

	protected bool isConnected;

	protected bool isBusy;

	protected int retryCount;

	protected List<DeviceCommand> sendQueue;

	protected List<DeviceCommand> receiveQueue;

	protected bool logEnabled = true;

	protected int timeoutMs;

	protected int readIntervalMs;

	protected int maxRetries;

	protected List<string> messages = new List<string>();

	protected string portName = string.Empty;

	protected string deviceId = string.Empty;

	protected string lastError = string.Empty;

	protected bool autoRetry = true;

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

	private ScanStatusHandler scanStatusHandler;

	private ProgressHandler progressHandler;

	private RowChangedHandler firstRowChangedHandler;

	private RowChangedHandler secondRowChangedHandler;

	public abstract string BuildCommand(byte[] data, string format, int start, int count, string[] keys);

	public abstract void ApplyDialogResult(WarningDialog dialog, bool value);

	public abstract void SetFlags(bool first, bool second);

	public abstract List<PageRecord> ReadRecords();

	public abstract void Poll();

	protected abstract void Send(DeviceCommand command);
}
