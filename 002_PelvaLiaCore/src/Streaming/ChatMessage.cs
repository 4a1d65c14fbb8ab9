using PelvaLia.Core.Platform;
using System.Text.Json;

namespace PelvaLia.Core.Streaming;

/// <summary>One inbound chat message: when it arrived, who said it, what it said.</summary>
public sealed record ChatMessage(double At, string Author, string Text);
