namespace PelvaLia.Core.Suite;

/// <summary>The verbs of the cue language; <see cref="CueVerbs.Raw"/> gives each one's wire word.</summary>
public enum CueVerb
{
    Cam, Take, Preview, Shot, CamGroup, Auto, Hold, LockCam, UnlockCam, Transition, Scene, Safe,
    NoAuto, AllowAuto, Ptz, PtzPan, PtzTilt, PtzZoom, PtzFocus, Track, Move, Style, Align, Lyric,
    Emphasis, Role, Color, Audio, Voice,
}
