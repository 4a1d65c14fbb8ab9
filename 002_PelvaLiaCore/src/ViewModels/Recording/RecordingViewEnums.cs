namespace PelvaLia.Core.ViewModels.Recording;

/// <summary>The colour an ISO row's state text takes.</summary>
public enum IsoRowTone
{
    Secondary,
    Success,
    Warning,
    Live,
}

/// <summary>What pressing record did: started (or stopped), needs a folder first, or failed.</summary>
public enum RecordingStartOutcome
{
    Started,
    NeedsFolder,
    Failed,
}

/// <summary>What the archive pane shows.</summary>
public enum ArchiveState
{
    Building,
    Empty,
    Browse,
    NoHits,
    Results,
}
