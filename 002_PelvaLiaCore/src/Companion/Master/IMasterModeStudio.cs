/*
 * Declares two contracts: the master-mode studio, and a catalog that looks up pack actions by
 * string id. The studio gives previews asynchronously, gives state, deck fields and watch keys as
 * string maps, and takes override, revoke and director calls.
 */
namespace PelvaLia.Core.Companion.Master;

using PelvaLia.Core.Companion.Modes;
using PelvaLia.Core.Companion.Policy;

public interface IMasterModeStudio
{
    Task<IReadOnlyList<IReadOnlyDictionary<string, string>>> GetCameraPreviewsAsync();
    Task<MasterModePreviewSet> GetFullPreviewsAsync();
    MasterModeStudioState GetStudioState();
    IReadOnlyDictionary<string, string> GetDeckStateFields();
    IReadOnlyDictionary<string, string> IssueWatchKey();
    void OnMasterModeRevoked(Guid deviceId);
    void SetMasterModeOverride(Guid stableSourceId);
    void ClearMasterModeOverrideIf(Guid stableSourceId);
    void InstructAiDirector(string text, double speechConfidence);
}

/// <summary>
/// State returns a nullable bool, so an action can report no value at all.
/// </summary>
public interface IPackActionCatalog
{
    PackActionInfo Definition(string id);
    string Label(string id);
    bool? State(string id);
    bool IsAvailable(string id);
}
