namespace PelvaLia.Core.Companion.Master;

/// <summary>What a command deck needs of a pack action: its key, icon symbol and colour.</summary>
public sealed record PackActionInfo(string Key, string Symbol, string ColorHex);
