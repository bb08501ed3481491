using System;

/// <summary>
/// Carries a message and its details for a command's notifications, and whether the user is
/// asked to answer it.
/// </summary>
public sealed class ResultEventArgs : EventArgs
{
	private bool needsAnswer;

	private string message;

	private string details;

	public ResultEventArgs(bool needsAnswer, string message, string details)
	{
		this.needsAnswer = needsAnswer;
		this.message = message;
		this.details = details;
	}

	public string GetMessage()
	{
		return message;
	}

	public string GetDetails()
	{
		return details;
	}

	public bool NeedsAnswer()
	{
		return needsAnswer;
	}
}
