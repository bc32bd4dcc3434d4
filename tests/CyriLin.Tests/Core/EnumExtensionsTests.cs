using CyriLin.Core.Entities;

namespace CyriLin.Tests.Core;

public class EnumExtensionsTests
{
    [Fact]
    public void Masks_are_matched_by_name_not_by_value()
    {
        Assert.True(InconsistencyKinds.Absence.Has(InconsistencyType.Absence));
        Assert.False(InconsistencyKinds.PauseOutsideShift.Has(InconsistencyType.Absence));
        Assert.True(WorkDays.Sunday.Includes(DayOfWeek.Sunday));
        Assert.False(WorkDays.MondayToFriday.Includes(DayOfWeek.Sunday));
    }
}
