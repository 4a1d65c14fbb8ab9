namespace PelvaLia.Core.Vision.Speech;

/// <summary>Text decoded from one audio segment together with the decoder's no-speech probability.</summary>
public readonly record struct Recognition(string Text, float NoSpeechProbability);
