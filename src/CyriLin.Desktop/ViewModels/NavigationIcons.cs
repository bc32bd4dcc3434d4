/*
 * Holds icon outlines as path-markup strings drawn on a 0–24 coordinate square, and parses ten of
 * them into Avalonia geometries once, when the class is first used. Each geometry property returns
 * the same shared instance on every read. If any parsed string is malformed, the exception
 * surfaces as a TypeInitializationException on first access. After that, every member of the class
 * is unusable for the rest of the process.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CyriLin.Desktop.ViewModels;

/// <summary>Path data for the navigation icons, with pre-parsed geometries for Avalonia.</summary>
public static class NavigationIcons
{
    /// <summary>
    /// Public const strings are copied into calling assemblies at compile time, so changing a path
    /// here requires recompiling any project that reads these constants directly. Menu has no
    /// fill-rule prefix, so it uses the markup default EvenOdd. Its three bars never overlap, so
    /// the fill rule does not change how it looks.
    /// </summary>
    public const string Menu = "M3,6H21V8H3Z M3,11H21V13H3Z M3,16H21V18H3Z";
    public const string Palette = "F1 M12,2C6.5,2 2,6.5 2,12C2,17.5 6.5,22 12,22C13.4,22 14.2,21.1 14.2,20C14.2,19.4 13.9,19 13.6,18.6C13.3,18.2 13.1,17.8 13.1,17.3C13.1,16.2 14,15.3 15.1,15.3H17C19.8,15.3 22,13.1 22,10.3C22,5.7 17.5,2 12,2Z M6.5,10A1.5,1.5 0 1,1 6.5,13A1.5,1.5 0 1,1 6.5,10Z M9.5,6A1.5,1.5 0 1,1 9.5,9A1.5,1.5 0 1,1 9.5,6Z M14.5,6A1.5,1.5 0 1,1 14.5,9A1.5,1.5 0 1,1 14.5,6Z M17.5,10A1.5,1.5 0 1,1 17.5,13A1.5,1.5 0 1,1 17.5,10Z";
    /// <summary>
    /// The F1 prefix selects the NonZero fill rule. The outer circle's arcs use sweep flag 0 and
    /// the inner circle's arcs use sweep flag 1. Because the two circles wind in opposite
    /// directions, their windings cancel inside the inner circle and only a ring is filled. The
    /// hands sit in that hollow area and are filled whatever their direction.
    /// </summary>
    public const string Clock = "F1 M12,2A10,10 0 1,0 12,22A10,10 0 1,0 12,2Z M12,4.5A7.5,7.5 0 1,1 12,19.5A7.5,7.5 0 1,1 12,4.5Z M11,6.5H13V11.4L16.6,13.9L15.4,15.5L11,12.5Z";
    public const string Terminal = "M6,2H18A2,2 0 0,1 20,4V20A2,2 0 0,1 18,22H6A2,2 0 0,1 4,20V4A2,2 0 0,1 6,2Z M7,5H17V11H7Z M12,13.5A3,3 0 1,1 12,19.5A3,3 0 1,1 12,13.5Z";
    public const string People = "M9,4A3.5,3.5 0 1,1 9,11A3.5,3.5 0 1,1 9,4Z M2,20C2,15.5 5.5,13 9,13C12.5,13 16,15.5 16,20Z M16.5,5A3,3 0 1,1 16.5,11A3,3 0 1,1 16.5,5Z M17.5,13C20,13.4 22,15.5 22,19H17.8C17.6,16.8 16.8,14.6 15.4,13.4C16.1,13.1 16.8,13 17.5,13Z";
    public const string Report = "F1 M6,2H14L20,8V20A2,2 0 0,1 18,22H6A2,2 0 0,1 4,20V4A2,2 0 0,1 6,2Z M13.5,3.5V8.5H18.5Z M7,19H9.5V13H7Z M10.75,19H13.25V10.5H10.75Z M14.5,19H17V15H14.5Z";
    public const string Today = "F1 M6,3H8V1.5H10V3H14V1.5H16V3H18A2,2 0 0,1 20,5V19A2,2 0 0,1 18,21H6A2,2 0 0,1 4,19V5A2,2 0 0,1 6,3Z M6,8.5V19H18V8.5Z M12.5,11H16V14.5H12.5Z";
    public const string Automation = "F1 M10.2,2H13.8L14.3,4.6C15,4.9 15.7,5.3 16.3,5.8L18.8,4.9L20.6,8L18.6,9.7C18.7,10.5 18.7,11.3 18.6,12.1L20.6,13.8L18.8,16.9L16.3,16C15.7,16.5 15,16.9 14.3,17.2L13.8,19.8H10.2L9.7,17.2C9,16.9 8.3,16.5 7.7,16L5.2,16.9L3.4,13.8L5.4,12.1C5.3,11.3 5.3,10.5 5.4,9.7L3.4,8L5.2,4.9L7.7,5.8C8.3,5.3 9,4.9 9.7,4.6Z M12,7.9A3,3 0 1,0 12,13.9A3,3 0 1,0 12,7.9Z";
    public const string Site = "F1 M12,2A7,7 0 0,1 19,9C19,14.25 12,22 12,22C12,22 5,14.25 5,9A7,7 0 0,1 12,2Z M12,6.5A2.5,2.5 0 1,0 12,11.5A2.5,2.5 0 1,0 12,6.5Z";
    public const string Schedule = "F1 M5,3H7V1.5H9V3H13V1.5H15V3H17A2,2 0 0,1 19,5V10.2A6.5,6.5 0 0,0 11.2,19H5A2,2 0 0,1 3,17V5A2,2 0 0,1 5,3Z M5,8V17H10.6A6.5,6.5 0 0,1 17,10.1V8Z M17,11.5A5.25,5.25 0 1,1 17,22A5.25,5.25 0 1,1 17,11.5Z M17,13A3.75,3.75 0 1,0 17,20.5A3.75,3.75 0 1,0 17,13Z M16.3,14.2H17.7V16.5L19.3,17.5L18.6,18.7L16.3,17.3Z";
    public const string Database = "F1 M12,2C7,2 4,3.6 4,5.5V18.5C4,20.4 7,22 12,22C17,22 20,20.4 20,18.5V5.5C20,3.6 17,2 12,2Z M12,4C15.9,4 18,5 18,5.5C18,6 15.9,7 12,7C8.1,7 6,6 6,5.5C6,5 8.1,4 12,4Z M6,8.3C7.5,8.9 9.6,9.2 12,9.2C14.4,9.2 16.5,8.9 18,8.3V11.5C18,12 15.9,13 12,13C8.1,13 6,12 6,11.5Z M6,14.3C7.5,14.9 9.6,15.2 12,15.2C14.4,15.2 16.5,14.9 18,14.3V18.5C18,19 15.9,20 12,20C8.1,20 6,19 6,18.5Z";
    public const string Logout = "F1 M4,3H13V7H11V5H6V19H11V17H13V21H4Z M15,7.5L20.5,12L15,16.5V13.5H9V10.5H15Z";
    public const string Users = "F1 M9,3A4,4 0 1,1 9,11A4,4 0 1,1 9,3Z M2,20C2,16 5,13.5 9,13.5C10.5,13.5 11.8,13.9 12.9,14.5V20Z M18,11L23,13V16.5C23,19.3 20.9,21.6 18,22.3C15.1,21.6 13,19.3 13,16.5V13Z M18,13.2L15,14.4V16.5C15,18.2 16.2,19.6 18,20.2Z";
    public const string Log = "F1 M3,4H10A3,3 0 0,1 12,4.8A3,3 0 0,1 14,4H21V19H14.5A2.5,2.5 0 0,0 12,20.5A2.5,2.5 0 0,0 9.5,19H3Z M5,6V17H9.5A4.5,4.5 0 0,1 11,17.3V6.5A1.5,1.5 0 0,0 10,6Z M13,17.3A4.5,4.5 0 0,1 14.5,17H19V6H14A1.5,1.5 0 0,0 13,6.5Z M14.5,8.5H17.5V10H14.5Z M14.5,11.5H17.5V13H14.5Z";
    /// <summary>
    /// Like Menu, this path has no prefix and so uses EvenOdd. Its head, body and plus-sign
    /// subpaths do not overlap, so no unintended holes appear.
    /// </summary>
    public const string Enroll = "M10,4A4,4 0 1,1 10,12A4,4 0 1,1 10,4Z M2,20C2,16 6,14 10,14C12,14 13.5,14.4 14.7,15.1V20Z M18,12H20V15H23V17H20V20H18V17H15V15H18Z";

    /// <summary>
    /// StreamGeometry.Parse runs inside the static initializer. Only these ten constants get a
    /// parsed geometry; the other five are exposed only as strings, so callers must convert them
    /// themselves.
    /// </summary>
    public static Geometry MenuGeometry { get; } = StreamGeometry.Parse(Menu);
    public static Geometry PaletteGeometry { get; } = StreamGeometry.Parse(Palette);
    /// <summary>
    /// These initializers read const values, which are fixed at compile time. Their order here
    /// therefore does not need to match the order of the constants above.
    /// </summary>
    public static Geometry PeopleGeometry { get; } = StreamGeometry.Parse(People);
    public static Geometry ClockGeometry { get; } = StreamGeometry.Parse(Clock);
    public static Geometry TerminalGeometry { get; } = StreamGeometry.Parse(Terminal);
    public static Geometry TodayGeometry { get; } = StreamGeometry.Parse(Today);
    public static Geometry LogoutGeometry { get; } = StreamGeometry.Parse(Logout);
    public static Geometry ScheduleGeometry { get; } = StreamGeometry.Parse(Schedule);
    public static Geometry ReportGeometry { get; } = StreamGeometry.Parse(Report);
    public static Geometry AutomationGeometry { get; } = StreamGeometry.Parse(Automation);
}
