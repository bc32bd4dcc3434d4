using CyriLin.Contracts;
using CyriLin.Core.Abstractions;
using CyriLin.Core.Entities;

namespace CyriLin.Tests.Contracts;

public class PunchSuggestionTests
{
    [Fact]
    public void A_punched_break_adds_lunch_out_and_back()
    {
        var at = new DateTime(2024, 3, 5, 9, 0, 0);
        ShiftDayDto Shift(BreakMode mode) => new(DateOnly.FromDateTime(at), "A", at, at.AddHours(9), mode, 60, at.AddHours(3), false, null);

        Assert.Equal(PunchState.BreakOut, PunchSuggestion.Suggest(Shift(BreakMode.Punched), [PunchState.CheckIn], at));
        Assert.Equal(PunchState.BreakIn, PunchSuggestion.Suggest(Shift(BreakMode.Punched), [PunchState.CheckIn, PunchState.BreakOut], at));
        Assert.Equal(PunchState.CheckOut, PunchSuggestion.Suggest(Shift(BreakMode.Fixed), [PunchState.CheckIn], at));
        Assert.Equal(PunchState.CheckIn, PunchSuggestion.Suggest(null, [PunchState.CheckIn, PunchState.CheckOut], at));
    }
}
