/*
 * Types a remotely editable setting, with Unsupported as its own kind.
 */
namespace PelvaLia.Core.Companion.Policy;

public enum CompanionRemoteSettingKind
{
    Bool,
    Choice,
    Number,
    Text,
    MultiChoice,
    Action,
    Unsupported,
}
