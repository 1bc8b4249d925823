/*
 * Copies marks shifted by (dx, dy) with new ids; each shared group id maps to one new group, so
 * copies stay grouped apart from the originals.
 */
using Jalralia.Core;

namespace Jalralia;

internal static class AnnotationCopies
{
    internal static Mark[] Create(IEnumerable<Mark> source, double dx, double dy)
    {
        var marks = source.ToArray();
        var groups = marks.Where(m => m.GroupId.HasValue).Select(m => m.GroupId!.Value).Distinct().ToDictionary(g => g, _ => Guid.NewGuid());
        return marks.Select(m =>
        {
            return m.Move(dx, dy) with { Id = Guid.NewGuid(), GroupId = m.GroupId is null ? null : groups[m.GroupId.Value] };
        }).ToArray();
    }
}
