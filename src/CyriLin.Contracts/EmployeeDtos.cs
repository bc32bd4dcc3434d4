/*
 * Immutable records carry employee data. EmployeeDto is the read shape, pairing each department
 * and position id with a nullable name and carrying UTC timestamps, while EmployeeCreate and
 * EmployeeUpdate are the write inputs.
 */
using System;

namespace CyriLin.Contracts
{
    // Read models
    public sealed record EmployeeDto(
        string UserId,
        string Name,
        string? CardNumber,
        bool IsActive,
        int? DepartmentId,
        string? Department,
        int? PositionId,
        string? Position,
        DateTime CreatedUtc,
        DateTime UpdatedUtc);

    // Create/Update inputs
    public sealed record EmployeeCreate(
        string UserId,
        string Name,
        string? CardNumber = null,
        int? DepartmentId = null,
        int? PositionId = null,
        bool IsActive = true);

    /// <summary>
    /// Unlike EmployeeCreate it has no UserId, so the caller must identify the employee separately;
    /// omitted arguments become null, and IsActive becomes true.
    /// </summary>
    public sealed record EmployeeUpdate(
        string Name,
        string? CardNumber = null,
        int? DepartmentId = null,
        int? PositionId = null,
        bool IsActive = true);
}
