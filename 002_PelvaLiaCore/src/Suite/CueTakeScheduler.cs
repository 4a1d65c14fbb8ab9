/*
 * Switches the program output to a camera, either at once or by polling through studio.After until
 * the camera stops moving, passes its settle deadline and leaves any arrival window, giving up
 * when a wait budget runs out. Callers record moves and arrivals through the Note methods, and
 * Take reads those deadlines. A generation counter lets a newer Take or CancelPending silence
 * older polls.
 */
namespace PelvaLia.Core.Suite;

public sealed class CueTakeScheduler
{
    ICueStudio studio; CueLog log;
    readonly Dictionary<Guid, TimeSpan> _settleDeadlines = [];
    readonly Dictionary<Guid, TimeSpan> _arrivalDeadlines = [];
    IDisposable? _pending;
    int _generation;
    public CueTakeScheduler(ICueStudio studio, CueLog log) { this.studio = studio; this.log = log; }
    public bool HasPending => _pending is not null;

    public void NoteMoveStarted(Guid id, double settleSeconds)
    =>_settleDeadlines[id] = studio.Now + TimeSpan.FromSeconds(Math.Max(0.0, settleSeconds));

public void NoteArriving(Guid id, double withinSeconds)
    => _arrivalDeadlines[id] = studio.Now + TimeSpan.FromSeconds(Math.Max(0.0, withinSeconds));


public void NoteArrived(Guid id) => _arrivalDeadlines.Remove(id);


bool IsArriving(Guid id)
{
    if (!_arrivalDeadlines.TryGetValue(id, out var due)) return false;
    // An expired arrival window is dropped here, so a camera that never calls NoteArrived stops
    // blocking readiness once its time passes.
    if (due <= studio.Now) { _arrivalDeadlines.Remove(id); return false; }
    return true;
}

    public bool IsReady(Guid id) =>SecondsUntilReady(id)==0&&!IsArriving(id)&&!studio.IsMoving(id);
    public double SecondsUntilReady(Guid id)
    {
        double settleWait=_settleDeadlines.TryGetValue(id,out var due)?Math.Max(0, (due - studio.Now).TotalSeconds):0;
        return Math.Max(settleWait,studio.MovementTimeRemaining(id));
    }

    public string Take(Guid id, Func<Guid, string> describe, bool isAutoSwitch = false,       double? waitUpTo = null,bool? holdsShot=null)
    {
        CancelPending();
        // The budget is the larger of the configured settle wait and waitUpTo; for example, 2 and
        // 5 give 5 seconds, and a zero budget cuts at once even when the camera is not ready.
        double budget = Math.Max(0.0, Math.Max(studio.Settings.CueTakeSettleWaitSeconds, waitUpTo ?? 0));
        if (IsReady(id) || budget <= 0) { Cut(studio, id, isAutoSwitch, holdsShot); return describe(id); }
        var poll = TimeSpan.FromSeconds(Math.Max(0.05, studio.Settings.CueTargetEvaluationSeconds / 2));
        var deadline = studio.Now + TimeSpan.FromSeconds(budget);
        int generation = ++_generation;
        void Attempt()
        {
// A later Take or CancelPending bumps _generation, so this stale poll returns without cutting.
if (generation != _generation) return; 
bool ready=IsReady(id);
            if (!ready && studio.Now < deadline) { _pending = studio.After(poll, Attempt); return; }
            _pending = null;
            Cut(studio, id, isAutoSwitch, holdsShot);
            log.RecordNote(ready ? $"{describe(id)} — taken once it settled." : $"{describe(id)} — taken without settling; it never reported ready.",
                ready ? CueStatus.Accepted : CueStatus.Substituted);
        }
        _pending = studio.After(poll, Attempt);
        double remaining=SecondsUntilReady(id);
        return remaining>0?$"Still moving — taking it in about {remaining:0.0}s.":"Still moving — taking it as soon as it settles.";
    }


    public static void Cut(ICueStudio studio, Guid id, bool isAutoSwitch, bool? holdsShot = null)
    {
        // Clears a command override that names another camera before cutting.
        if(studio.CommandOverride is Guid current && current!=id) studio.CommandOverride=null;
        // If the engine refuses the cut, the program camera is set directly. Otherwise auto
        // switching pauses when holdsShot is true, or, when it is null, for takes that are not
        // auto switches.
        if (!studio.EngineCutTo(id)) studio.SetProgramCamera(id);
        else if (holdsShot ?? !isAutoSwitch) studio.PauseAutoSwitching();
    }
    public void CancelPending()
    {
        _generation++;
        _pending?.Dispose(); _pending = null;
    }
}
