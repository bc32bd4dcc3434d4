using CyriLin.Core.Entities;

namespace CyriLin.Data.Mobile;

/// <summary>
/// Result of checking a mobile punch's position against a site: the site
/// involved (if any), the distance to it in meters and whether the position
/// counts as inside.
/// </summary>
public sealed record GeofenceCheck(Site? Site, double? DistanceMeters, bool Inside);
