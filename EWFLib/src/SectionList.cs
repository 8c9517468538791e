/*
 * A list of EWF sections with type filters and a split that cuts off the sections after the last
 * section of a given type.
 */
using System.Collections.Generic;
using System.Linq;
using EWFLib.L01.Sections;
using EWFLib.Sections;
using EWFLib.Sections.Table;

namespace EWFLib;

internal class SectionList : List<EWFSection>
{

    /// <summary>
    /// OfType also matches subclasses of T, unlike SplitAfterLast, which compares exact types.
    /// </summary>
    public IEnumerable<T> SectionsOfType<T>() where T : EWFSection {
        return this.OfType<T>();
    }

    public T? FirstSectionOfType<T>() where T : EWFSection {
        return SectionsOfType<T>().FirstOrDefault();
    }

    /// <summary>
    /// Возвращает хвост листа - часть после последней секции с тип T
    /// </summary>
    /// <returns>Хвост листа</returns>
    public SectionList SplitAfterLast<T>() where T : EWFSection {
        // For example, [A, T2, B, C] split on T2 returns [B, C] and leaves [A, T2]. When T is
        // absent (index 0) or last (index Count), the result is empty and the list is unchanged.
        var index = FindLastIndex(x => x.GetType() == typeof(T)) + 1;
        var result = new SectionList();
        if (index > 0 && index < Count) {
            result.AddRange(GetRange(index, Count - index));
            RemoveRange(index, Count - index);
        }
        return result;
    }
}
