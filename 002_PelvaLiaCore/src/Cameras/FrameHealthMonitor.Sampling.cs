namespace PelvaLia.Core.Cameras;

public sealed partial class FrameHealthMonitor {
    /// <summary>
    /// The quality sample for this pass, or null when the source is not due. A source is due
    /// on its first frame, every <see cref="QualityInterval"/> frames after that, and whenever
    /// its frame has not moved since the last sample (so a frozen feed is seen as static).
    /// The pixels go into the source's slot buffer; a new frame takes the other slot, so the
    /// tracker's previous frame is never overwritten by the next one.
    /// </summary>
    private BgraFrame? TakeQualitySample(Guid id, long sequence, BgraFrame copy) {
        lock (_gate) {
            if (!_slots.TryGetValue(id, out var slot)) _slots[id] = slot = new QualitySlot();
            var first = slot.LastSequence == long.MinValue;
            var same = !first && sequence == slot.LastSequence;
            // A sequence that went backwards is a restarted source, and counts as due.
            var due = first || same || sequence < slot.LastSequence
                      || sequence - slot.LastSequence >= Math.Max(1, QualityInterval);
            if (!due) return null;
            if (!first && !same) slot.UseA = !slot.UseA;
            slot.LastSequence = sequence;

            var length = copy.Data.Length;
            ref var buffer = ref slot.UseA ? ref slot.A : ref slot.B;
            if (buffer is null || buffer.Length != length) buffer = new byte[length];
            copy.Data.Span.CopyTo(buffer);
            return copy with { Data = buffer };
        }
    }
}
