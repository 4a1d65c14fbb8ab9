/*
 * Pairs an action runner, taking a string and a string callback, with an optional on-state check.
 */
namespace PelvaLia.Core.Creators;

public sealed record PackActionHandler(Action<string, Action<string>> Run, Func<string, bool>? IsOn = null);
