namespace PelvaLia.Core.Recording;

/// <summary>
/// An alert raised during a recording session.
/// </summary>
public sealed class RecordingAlert
{
	/// <summary>
	/// isWarning defaults to false, so a two-argument call creates an error alert rather than a
	/// warning.
	/// </summary>
	public RecordingAlert(string message, bool isDiskSpace, bool isWarning = false)
	{
		Message = message;
		IsDiskSpace = isDiskSpace;
		IsWarning = isWarning;
	}

	public string Message { get; }
	public bool IsDiskSpace { get; }

	/// <summary>
	/// False = an actual error (disk completely out of space/write failed outright), true = a
	/// warning-only alert (recording kept going, just found a fallback).
	/// </summary>
	public bool IsWarning { get; }
}
