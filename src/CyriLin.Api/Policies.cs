/*
 * Declares four public string constants so other code can share a single spelling of each value.
 */
using Microsoft.AspNetCore.Authorization;
using System.Security.Claims;

namespace CyriLin.Api;

public static class Policies
{
    public const string Read  = "lectura";
    public const string Edit  = "edicion";
    public const string Admin = "admin";
    public const string Self  = "autoservicio";
}
