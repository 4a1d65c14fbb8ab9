using System.Text.Json.Nodes;

namespace PelvaLia.Core.Suite;

/// <summary>
/// Applies cue messages on the receiving machine.
///
/// This is the only layer that knows about a host surface — it drives such surface through an ICueRunner, so it
/// works the same whichever transport the commands arrived over.
/// </summary>
public sealed class CueDispatcher
{
    private ICueRunner _runner;
    private readonly CueLog _log;

    public CueDispatcher(ICueRunner runner, CueLog log)
    {
        _runner = runner;
        _log = log;
    }

    /// <summary>The log every cue outcome is recorded in.</summary>
    public CueLog Log => _log;

    /// <summary>Entry point for messages that arrived as raw JSON.</summary>
    public CueAck? Handle(JsonObject json)
    {
        var message = CueMessage.FromJson(json);
        return message is null ? null : Handle(message);
    }

    /// <summary>Returns the ack to send back, or null for a message without ack set, a lookahead (speculative) message, or while cues are paused.</summary>
    public CueAck? Handle(CueMessage message)
    {
        if (_log.IsPaused)
        {
            // A paused log drops the whole message, lookahead or not, and sends no ack even if one
            // was asked for.
            _log.RecordNote($"Cues paused — {message.Commands.Count} ignored.");
            return null;
        }

        // Lookahead messages carry speculative pre-rolls: they only run on a
        // ready runner, before their block is on screen.
        if (message.IsLookahead)
        {
            if (!_runner.IsReady) return null;

            foreach (var (index, command) in message.PreRolledCommands)
            {
                // A repeated lookahead for the same slide never reruns a command it already
                // pre-rolled successfully.
                if (_log.WasDoneEarly(message.SlideId, index)) continue;

                var early = _runner.Perform(command);
                _log.Record(command, early);

                // Only an accepted command counts as done early.  Anything else
                // (substituted, refused, failed, or not-ready) leaves the
                // command eligible for the visible block, where it AND its
                // documented fallback run.  A refused pre-roll must not suppress
                // the fallback.
                if (message.SlideId is { } early_id && early.Status == CueStatus.Accepted)
                    _log.MarkDoneEarly(early_id, index);
            }
            return null;
        }

        var ack = Execute(message);
        return message.AckRequested ? ack : null;
    }

    /// <summary>Performs the commands in a non-lookahead message.</summary>
    public CueAck Execute(CueMessage message)
    {
        if (!_runner.IsReady)
        {
            // Nothing is performed or logged, and early marks stay, so pre-rolls still count if
            // the block is resent.
            return new CueAck(message.MessageId,
                [.. message.Commands.Select((_, i) => new CueResult(message.SourceIndex(i), CueStatus.Failed, "PelvaLia is not ready."))]);
        }

        _runner.BeginBlock(message.Formatting);
        _log.LyricFormatting = message.Formatting;

        var results = new List<CueResult>();
        for (var i = 0; i < message.Commands.Count; i++)
        {
            var command = message.Commands[i];
            // Early marks and ack entries use the source index, which must match the indices
            // lookahead pre-rolls used.
            var index = message.SourceIndex(i);

            if (_log.WasDoneEarly(message.SlideId, index))
            {
                // Reported as accepted but not logged again; the lookahead run already logged it.
                results.Add(new CueResult(index, CueStatus.Accepted, "Already done early."));
                continue;
            }

            var outcome = _runner.Perform(command);
            results.Add(new CueResult(index, outcome.Status, outcome.Detail));
            _log.Record(command, outcome);
        }

        // Marks last one visible showing, so the slide's pre-rolls run again the next time it
        // comes round.
        _log.ForgetEarly(message.SlideId);
        _runner.EndMessage();
        return new CueAck(message.MessageId, results);
    }
}
