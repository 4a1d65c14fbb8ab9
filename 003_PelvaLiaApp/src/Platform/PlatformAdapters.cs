/*
 * Holds two small platform services: a logger that appends lines to one file per day, and a hub
 * that pairs incoming protocol-activation URIs with callers awaiting them. Both guard shared state
 * with a private lock.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Platform;
using PelvaLia.Core.State;
using PelvaLia.Core.Streaming;
using PelvaLia.Core.ViewModels.Streaming;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.System;
using PathIO = System.IO.Path;

namespace PelvaLia.App.Platform;

/// <summary>
/// Appends timestamped lines to a daily log file in the given directory.
/// </summary>
public sealed class FileLog : ILog
{
    /// <summary>
    /// Static, so turning debug output off applies to every FileLog instance.
    /// </summary>
    public static bool DebugEnabled { get; set; } = true;
    private string _directory;
    private readonly object _gate = new();

    public FileLog(string directory)
    {
        _directory = directory;
    }

    public void Write(LogLevel level, string category, string message, Exception exception = null)
    {
        // Debug lines are dropped before any formatting work when disabled.
        if (level == LogLevel.Debug && !DebugEnabled) return;
        try
        {
            StringBuilder line = new();
            // The exception is appended through its ToString, which includes the message and stack
            // trace.
            line.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append(' ')
                .Append(level).Append(" [").Append(category).Append("] ").Append(message);
            if (exception != null) line.Append(' ').Append(exception);
            line.Append('\n');
            // The lock serializes writes from several threads to the same file; the directory is
            // recreated each time in case it was removed.
            lock (_gate)
            {
                Directory.CreateDirectory(_directory);
                File.AppendAllText(
                    PathIO.Combine(_directory, $"PelvaLia-{DateTime.Now:yyyyMMdd}.log"),
                    line.ToString());
            }
        }
        catch
        {
            // Logging must never take the app down.
        }
    }
}

/// <summary>
/// Hands out the URIs delivered by protocol activation, matched against path
/// prefixes of waiting flows. A URI that matches no one waiting is dropped.
/// </summary>
public sealed class ProtocolActivationHub : IProtocolActivations
{
    private readonly object _gate = new();
    private readonly List<(string PathPrefix, TaskCompletionSource<Uri> Tcs)> _waiting = new();

    /// <summary>
    /// Each call registers a waiter; the task completes on a matching Deliver or is cancelled by
    /// the token.
    /// </summary>
    public Task<Uri> WaitForAsync(string expectedPathPrefix, CancellationToken ct)
    {
        // Continuations run asynchronously so TrySetResult in Deliver does not run callers' code
        // inline.
        TaskCompletionSource<Uri> tcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_gate)
        {
            _waiting.Add((expectedPathPrefix, tcs));
        }
        // If the token is already cancelled, the callback runs immediately and removes the new
        // waiter at once.
        ct.Register(() =>
        {
            lock (_gate)
            {
                _waiting.RemoveAll(w => w.Tcs == tcs);
            }
            tcs.TrySetCanceled(ct);
        });
        return tcs.Task;
    }

    public void Deliver(Uri uri)
    {
        List<TaskCompletionSource<Uri>> hits;
        string path = (uri.Host + uri.AbsolutePath);
        lock (_gate)
        {
            hits = _waiting
                .Where(w => path.StartsWith(w.PathPrefix.TrimStart('/'), StringComparison.OrdinalIgnoreCase)
                         || uri.AbsolutePath.StartsWith(w.PathPrefix, StringComparison.OrdinalIgnoreCase))
                .Select(w => w.Tcs)
                .ToList();
            // Matched waiters are removed under the lock, so each receives at most one URI;
            // results are set outside it.
            _waiting.RemoveAll(w => hits.Contains(w.Tcs));
        }
        foreach (TaskCompletionSource<Uri> tcs in hits)
        {
            tcs.TrySetResult(uri);
        }
    }
}
