using System.Collections;
using System.Linq;

namespace PelvaLia.Core.Cameras;

public sealed record OrderedCameraSource(string Name, CameraSourceType Type, Guid Id, int Number);

/// <summary>
/// Source ordering for the multiview layout and the projectors. It is pure, so
/// the ordering rules are unit-testable.
///
/// When auto-sort is on, non-graphic sources come first and graphic content
/// after them. Each of those is ordered by group priority, then by source number.
/// When auto-sort is off, the saved order decides. It is keyed by id, with legacy
/// name keys as a fallback. Anything not in it follows, ordered by name and then
/// by id.
/// </summary>
public static class CameraOrdering {
    /// A source the switcher can cut to. `IsGraphicContent` sorts overlay
    /// sources after the rest when auto-sort is on.
    public sealed record Candidate(
        string Name, CameraSourceType Type, Guid Id, int Number, string? Group, bool IsGraphicContent);

    /// <summary>
    /// OrderBy is stable, and the final id tiebreak settles sources that share a name, so the
    /// output depends only on the inputs.
    /// </summary>
    public static List<OrderedCameraSource> Order(IEnumerable<Candidate> candidates, bool autoSortByGroup, IReadOnlyList<string> previewOrder) {
        IEnumerable<Candidate> ordered = autoSortByGroup
            ? candidates.OrderBy(c => c.IsGraphicContent ? 1 : 0)
                .ThenBy(c => CameraGroups.Priority(c.Group))
                .ThenBy(c => c.Number)
            : candidates.OrderBy(c => {
                    // Saved ordering is keyed by Id; the legacy Name keys are
                    // folded in as a fallback so an upgrade from name-keyed
                    // order does not scatter tiles on first run.
                    var idIndex = IndexOf(previewOrder, SourceIdentity.Format(c.Id));
                    // An id match wins over a name match, so a source saved under both keys takes
                    // its id slot.
                    if (idIndex >= 0) return idIndex;
                    var nameIndex = IndexOf(previewOrder, c.Name);
                    // int.MaxValue puts unsaved sources after every saved one, where name and then
                    // id order them.
                    return nameIndex >= 0 ? nameIndex : int.MaxValue;
                })
                .ThenBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(c => SourceIdentity.Format(c.Id), StringComparer.Ordinal);

        return ordered.Select(c => new OrderedCameraSource(c.Name, c.Type, c.Id, c.Number)).ToList();
    }

    private static int IndexOf(IReadOnlyList<string> list, string key) {
        for (var i = 0; i < list.Count; i++)
            if (string.Equals(list[i], key, StringComparison.OrdinalIgnoreCase)) return i;
        return -1;
    }

    /// <summary>
    /// New saved order after dragging `dragged` onto `target`. The saved order
    /// is kept for the visible keys, and any new keys are appended. The dragged
    /// key is then dropped onto the target's slot, shifting the tiles between
    /// them. Pure, so it is unit-testable apart from the drag-and-drop that
    /// feeds it.
    /// </summary>
    public static List<string> Move(IReadOnlyList<string> savedOrder, IEnumerable<string> visibleKeys, string dragged, string target) {
        var visible = visibleKeys.ToList();
        // Membership here is case-sensitive, unlike the case-insensitive lookup in Order.
        var order = savedOrder.Where(visible.Contains).ToList();
        order.AddRange(visible.Where(k => !order.Contains(k)));
        var fromIndex = order.IndexOf(dragged);
        var toIndex = order.IndexOf(target);
        // Unknown keys or a drop onto itself still return the rebuilt order, with saved keys that
        // are no longer visible removed.
        if (fromIndex < 0 || toIndex < 0 || fromIndex == toIndex) return order;
        // toIndex is taken before removal, so dragging forward lands after the target and dragging
        // back lands before it. [A,B,C]: A onto C gives [B,C,A], and C onto A gives [C,A,B].
        order.RemoveAt(fromIndex);
        order.Insert(toIndex, dragged);
        return order;
    }
}
