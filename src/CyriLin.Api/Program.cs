/*
 * Configures and runs an ASP.NET Core minimal API host that can also run as a Windows service,
 * wiring database access, JWT bearer authentication, role and claim policies, a per-IP login rate
 * limit, CORS and Swagger. A request passes through exception handling, optional HSTS and HTTPS
 * redirection, CORS and authentication. It then reaches a license gate for /api/v1 routes other
 * than health and license, a must-change-password gate, authorization and rate limiting, and
 * finally the endpoint groups. Token validation re-reads the user from the database and hands the
 * must-change flag to the later gate through HttpContext.Items, so authentication has to run
 * before that gate.
 */
using System.Text.Json.Serialization;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.OpenApi;
using CyriLin.Api;
using CyriLin.Api.Endpoints;
using CyriLin.Core.Localization;
using CyriLin.Data;
using CyriLin.Data.Licensing;

var builder = WebApplication.CreateBuilder(args);
// Variables such as DRAVONIX_API_Jwt__Key map to Jwt:Key, with the prefix removed.
builder.Configuration.AddEnvironmentVariables("DRAVONIX_API_");
builder.Host.UseWindowsService(o => o.ServiceName = "CyriLinApi");

var db = DatabaseConfig.From(builder.Configuration);
builder.Services.AddDbContextFactory<CyriLinDbContext>(db.Configure, ServiceLifetime.Singleton);
builder.Services.AddSingleton(db);

builder.Services.AddSingleton(TimeProvider.System);
builder.Services.AddSingleton<CompanyClock>();
builder.Services.AddSingleton<ApiLicense>();

var jwt = builder.Configuration.GetSection("Jwt").Get<JwtSettings>() ?? new JwtSettings();
var signingKey = jwt.SigningKey(builder.Environment.IsDevelopment(), null);
// The service is built before the container exists so that the same instance can supply the bearer
// validation parameters below and also be registered for the endpoints that issue tokens.
var tokens = new TokenService(jwt, signingKey, TimeProvider.System);

builder.Services.AddSingleton(jwt);
builder.Services.AddSingleton(tokens);

builder.Services.AddAuthentication("Bearer")
    .AddJwtBearer(o =>
    {
        // Keeps claim names as issued, so the lookups of "name" and "role" in OnTokenValidated
        // find them.
        o.MapInboundClaims = false;
        o.TokenValidationParameters = tokens.ValidationParameters();
        o.Events = new Microsoft.AspNetCore.Authentication.JwtBearer.JwtBearerEvents
        {
            // Tras validar la firma, comprobar que el token corresponde a un usuario que sigue
            // existiendo, activo y con el mismo rol; si lo desactivaron o se lo cambiaron, los
            // tokens ya emitidos dejan de servir de inmediato (no esperan a que caduquen).
            OnTokenValidated = async ctx =>
            {
                var name = ctx.Principal?.FindFirst("name")?.Value;
                var roleStr = ctx.Principal?.FindFirst("role")?.Value;
                // Enum.TryParse is case-sensitive here, so a role claim of "Admin" parses but
                // "admin" fails the token.
                if (name is null || !Enum.TryParse<CyriLin.Core.Entities.AppRole>(roleStr, out var role))
                {
                    ctx.Fail("token");
                    return;
                }
                var dbCtx = ctx.HttpContext.RequestServices.GetRequiredService<CyriLinDbContext>();
                // Matching on name, active flag and role together means any one of them changing
                // makes the query return null; only the password flag is projected.
                var current = await dbCtx.AppUsers.AsNoTracking()
                    .Where(u => u.UserName == name && u.IsActive && u.Role == role)
                    .Select(u => new { u.MustChangePassword })
                    .FirstOrDefaultAsync(ctx.HttpContext.RequestAborted);
                if (current is null)
                {
                    ctx.Fail("usuario");
                    return;
                }
                // Read by the must-change-password middleware further down the pipeline; requests
                // without a validated token never get this entry.
                ctx.HttpContext.Items["dravonix.mustChangePassword"] = current.MustChangePassword;
            }
        };
    });

builder.Services.AddAuthorizationBuilder()
    .AddPolicy("lectura", p => p.RequireRole("Admin", "HumanResources", "Viewer"))
    .AddPolicy("autoservicio", p => p.RequireClaim("employee_id"))
    .AddPolicy("edicion", p => p.RequireRole("Admin", "HumanResources"))
    .AddPolicy("admin", p => p.RequireRole("Admin"));

// The value is clamped to at least 1: a configured 0 or -3 still allows one login attempt per
// minute.
var loginPermits = Math.Max(1, builder.Configuration.GetValue("RateLimit:LoginPerMinute", 5));
builder.Services.AddRateLimiter(o =>
{
    o.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
    // Each remote IP gets its own window, and all requests with no known IP share the single
    // "desconocida" bucket. With QueueLimit 0, the sixth attempt within a minute under the default
    // of 5 is rejected at once with 429.
    o.AddPolicy("login", ctx => RateLimitPartition.GetFixedWindowLimiter(
        ctx.Connection.RemoteIpAddress?.ToString() ?? "desconocida",
        _ => new FixedWindowRateLimiterOptions
        {
            PermitLimit = loginPermits,
            Window = TimeSpan.FromMinutes(1),
            QueueLimit = 0
        }));
});

// Sin lista explícita de orígenes no se conceden CORS.
var origins = builder.Configuration.GetSection("Cors:Origins").Get<string[]>() ?? [];
builder.Services.AddCors(o => o.AddDefaultPolicy(p =>
{
    if (origins.Length > 0)
        p.WithOrigins(origins).AllowAnyHeader().AllowAnyMethod();
}));

// Enums are read and written as their names, not numbers.
builder.Services.ConfigureHttpJsonOptions(o =>
    o.SerializerOptions.Converters.Add(new JsonStringEnumConverter()));
builder.Services.AddProblemDetails();
builder.Services.AddHsts(o => o.MaxAge = TimeSpan.FromDays(180));

// Defaults to on only in Development; the Swagger:Enabled setting overrides that either way.
var swagger = builder.Configuration.GetValue("Swagger:Enabled", builder.Environment.IsDevelopment());
builder.Services.AddEndpointsApiExplorer();
builder.Services.AddSwaggerGen(c =>
{
    c.SwaggerDoc("v1", new OpenApiInfo
    {
        Title = "Dravonix Biométrico API",
        Version = "v1",
        Description = "Empleados, marcas, reportes, estado de relojes y resumen de Hoy. " +
                      "Inicie sesión en /api/v1/auth/login y use el token (Bearer)."
    });
    c.AddSecurityDefinition("Bearer", new OpenApiSecurityScheme
    {
        Type = SecuritySchemeType.Http,
        Scheme = "bearer",
        BearerFormat = "JWT",
        In = ParameterLocation.Header,
        Name = "Authorization"
    });
    c.AddSecurityRequirement(doc => new OpenApiSecurityRequirement
    {
        [new OpenApiSecuritySchemeReference("Bearer", doc)] = []
    });
    var xml = Path.Combine(AppContext.BaseDirectory, "CyriLin.Api.xml");
    // The XML comments file is optional; without it the document simply has no summaries from code
    // comments.
    if (File.Exists(xml)) c.IncludeXmlComments(xml, includeControllerXmlComments: false);
});

var app = builder.Build();
app.Logger.LogInformation("Base de datos: {Database}", db.Describe());
// Flags the key as a default when it is shorter than MinKeyLength, or when neither Jwt:Key nor the
// key file is present. Startup only logs the warning and does not stop.
bool keyUsingDefault =
    jwt.Key.Length < JwtSettings.MinKeyLength ||
    (string.IsNullOrEmpty(builder.Configuration["Jwt:Key"]) && !File.Exists(jwt.KeyFile));
if (keyUsingDefault)
    app.Logger.LogWarning("Jwt:Key no está configurada: se usa una clave temporal de desarrollo.");

if (db.ApplyMigrations)
{
    // The scope is disposed after the migration, releasing the context before the app starts
    // serving.
    await using var scope = app.Services.CreateAsyncScope();
    await scope.ServiceProvider.GetRequiredService<CyriLinDbContext>().Database.MigrateAsync();
}

app.UseExceptionHandler();
app.UseStatusCodePages();

var httpsRedirect = app.Configuration.GetValue("Api:HttpsRedirect", true);
// HSTS is sent only outside Development and only when redirection is enabled.
if (httpsRedirect && !app.Environment.IsDevelopment())
    app.UseHsts();
if (httpsRedirect)
    app.UseHttpsRedirection();
if (swagger)
{
    app.UseSwagger();
    app.UseSwaggerUI(c =>
    {
        c.SwaggerEndpoint("/swagger/v1/swagger.json", "Dravonix Biométrico API v1");
        c.DocumentTitle = "Dravonix Biométrico API";
    });
}

app.UseCors();
app.UseAuthentication();

var license = app.Services.GetRequiredService<ApiLicense>();
// Runs after authentication but before authorization, so an expired license answers 402 even for
// requests that would otherwise be 401 or 403. Paths outside /api/v1, such as Swagger, are not
// checked, but /api/v1/auth/login is.
app.Use(async (http, next) =>
{
    if (!http.Request.Path.StartsWithSegments("/api/v1") ||
        http.Request.Path.StartsWithSegments("/api/v1/salud") ||
        http.Request.Path.StartsWithSegments("/api/v1/licencia"))
    {
        await next();
        return;
    }

    var status = await license.CheckAsync(http.RequestServices, http.RequestAborted);
    if (status.Allowed)
    {
        await next();
        return;
    }

    await Results.Problem(LicenseGate.BlockedMessage, statusCode: StatusCodes.Status402PaymentRequired,
            title: "licencia_vencida")
        .ExecuteAsync(http);
});

app.Use(async (http, next) =>
{
    // Anonymous requests have no entry, so the pattern match yields false and they pass through.
    var must = http.Items["dravonix.mustChangePassword"] is bool flagged && flagged;
    // Allowed paths are matched as case-insensitive segment prefixes.
    if (must && !AuthEndpoints.AllowedWhileMustChange.Any(p =>
            http.Request.Path.StartsWithSegments(p, StringComparison.OrdinalIgnoreCase)))
    {
        await Results.Problem(
                detail: L.T("Debe cambiar su contraseña antes de continuar."),
                statusCode: StatusCodes.Status403Forbidden,
                title: "must_change_password")
            .ExecuteAsync(http);
        return;
    }
    await next();
});

// Authorization and rate limiting come after both gates, so a blocked request never consumes a
// login permit.
app.UseAuthorization();
app.UseRateLimiter();

var api = app.MapGroup("/api/v1");
api.MapAuthEndpoints();
api.MapEmployeeEndpoints();
api.MapPunchEndpoints();
api.MapReportEndpoints();
api.MapDeviceEndpoints();
api.MapTodayEndpoints();
api.MapSelfEndpoints();

// Exempt from the license gate and anonymous, so a client can still read the license status while
// every other route returns 402.
api.MapGet("/licencia", async (HttpContext http, CancellationToken ct) =>
    {
        var estado = await license.DtoAsync(http.RequestServices, ct);
        return Results.Ok(estado);
    })
    .AllowAnonymous()
    .WithTags("Salud")
    .WithSummary("Estado de la licencia del producto (para el aviso de la app móvil). Sin datos del titular.");

// A failed connection is reported as false in the response body, not as an error status.
api.MapGet("/salud", async (CyriLinDbContext db, CancellationToken ct) =>
    {
        var canConnect = await db.Database.CanConnectAsync(ct);
        return Results.Ok(new
        {
            estado = "ok",
            baseDeDatos = canConnect,
            version = typeof(Program).Assembly.GetName().Version?.ToString()
        });
    })
    .AllowAnonymous()
    .WithTags("Salud")
    .WithSummary("Estado de la API y de la conexión a la base (sin datos sensibles).");

app.Run();

/// <summary>The program's entry type, named so a test host can start it.</summary>
public partial class Program;
