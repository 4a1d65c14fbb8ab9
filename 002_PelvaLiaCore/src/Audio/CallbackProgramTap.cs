/*
 * Forwards each program block, with both channels and its block info, unchanged to a stored
 * callback delegate, so a plain delegate can act as an IProgramTap.
 */
using PelvaLia.Core.Audio;

namespace PelvaLia.Core.Audio;

/// <summary>Adapts a ProgramTapCallback to IProgramTap.</summary>
public sealed class CallbackProgramTap : IProgramTap
{
    private ProgramTapCallback _callback;

    public CallbackProgramTap(ProgramTapCallback callback)
    {
        _callback = callback;
    }

    public void OnProgram(ReadOnlySpan<float> left, ReadOnlySpan<float> right, in ProgramBlockInfo info)
        => _callback(left, right, in info);

    /// <summary>
    /// Calls through the interface route to the public method, so both paths reach the same
    /// callback.
    /// </summary>
    void IProgramTap.OnProgram(ReadOnlySpan<float> left, ReadOnlySpan<float> right, in ProgramBlockInfo info)
        => OnProgram(left, right, in info);
}
