using System;

/// <summary>
/// Carries an outcome flag, a message and details for result notifications.
/// </summary>
public sealed class ResultEventArgs : EventArgs
{
	private bool success;

	private string message;

	private string details;

	public ResultEventArgs(bool success, string message, string details)
	{
		this.success = success;
		this.message = message;
		this.details = details;
	}

	public string arq()
	{
		return message;
	}

	public string lt()
	{
		return details;
	}

	public bool ls()
	{
		return success;
	}
}
