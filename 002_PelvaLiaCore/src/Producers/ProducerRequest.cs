/*
 * Record describing one producer waiting to pair, with an internal secret settable only at
 * initialization.
 */
using System;
namespace PelvaLia.Core.Producers;
/// <summary>One producer waiting to pair.</summary>
public sealed record ProducerRequest(string Id, string Name, string PublicKey,
                                     string Fingerprint, DateTime ArrivedAt) {
    internal string Secret { get; init; } = "";
}
