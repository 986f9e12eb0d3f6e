/*
 * Records authenticated controller calls to a MongoDB collection after each action runs.
 * OnActionExecutionAsync lets the action run, then reads the unitId and userName claims from the
 * bearer token and looks up an active matching user through the EF context. It then builds a
 * LogDTO from the request, route, body and action result. Helpers pick the object id, read a
 * rewindable request body and resolve the Mongo settings. The insert runs on an unawaited task,
 * and errors raised after the action has run are caught and dropped, so they don't alter the
 * response.
 */
using System.Security.Claims;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json.Linq;
using MiriMex.Authenticator.TokenValidation.Configurations;
using MiriMex.Authenticator.TokenValidation.Models;
using MiriMex.Authenticator.TokenValidation.Models.ContextGeneral;
using Microsoft.Extensions.Options;
using System.IdentityModel.Tokens.Jwt;
using Microsoft.Extensions.Configuration;

namespace MiriMex.Common.Logging;

public class LogActionFilter : System.Attribute, IAsyncActionFilter, IAuthorizationFilter
{
    /// <summary>
    /// A blank value makes the log fall back to the action name, and also marks this instance as
    /// one that yields to a method-level attribute that sets an action.
    /// </summary>
    private readonly string _action;
    private readonly string _objectType;
    /// <summary>
    /// Only a positive value is used; zero means the id is resolved from the request or result
    /// instead.
    /// </summary>
    private readonly int _objectId;
    /// <summary>
    /// When blank, the module is taken from the attribute on the controller class, if any.
    /// </summary>
    private readonly string? _module;

    public LogActionFilter(
        string action = "",
        string objectType = "",
        int objectId = 0, 
        string module = ""
    )
    {
        _action = action;
        _objectType = objectType;
        _objectId = objectId;
        _module = module;
    }

    public async Task OnActionExecutionAsync(
        ActionExecutingContext context,
        ActionExecutionDelegate next)
    {
        var controllerActionDescriptor = context.ActionDescriptor as ControllerActionDescriptor;
        var methodAttribute = controllerActionDescriptor?.MethodInfo
            .GetCustomAttributes(typeof(LogActionFilter), true)
            .Cast<LogActionFilter>()
            .FirstOrDefault(attribute => !string.IsNullOrWhiteSpace(attribute._action));

        // When the filter sits on both the controller and the method, the instance with a blank
        // action steps aside for the method attribute that names an action, so each call is logged
        // once.
        if (methodAttribute is not null && string.IsNullOrWhiteSpace(_action))
        {
            await next();
            return;
        }

        // This is an optional lookup: when the context isn't registered, the action still runs but
        // nothing is logged.
        var dbContext = context.HttpContext.RequestServices.GetService<IAuthApplicationDbContext>();
        var configuration = context.HttpContext.RequestServices.GetRequiredService<IConfiguration>();
        var tokenValidationAppSettings = context.HttpContext.RequestServices.GetRequiredService<IOptions<TokenValidationAppSettings>>().Value;

        var authorizationHeader = context.HttpContext.Request.Headers.Authorization;
        // For example, `Bearer "abc"` becomes `abc`.
        var token = NormalizeToken(authorizationHeader.ToString());

        // The action runs before any logging, so its result is available for resolving the object
        // id.
        var resultContext = await next();

        if (string.IsNullOrWhiteSpace(token) || dbContext is null)
        {
            return;
        }

        try
        {
            var handler = new JwtSecurityTokenHandler();
            var jwtSecurityToken = handler.ReadJwtToken(token);

            // First throws when a claim is missing, and Convert.ToInt32 throws on a non-numeric
            // unitId; both land in the outer catch and skip the log.
            var unitId = Convert.ToInt32(jwtSecurityToken.Claims.First(claim => claim.Type == "unitId").Value);
            var userName = jwtSecurityToken.Claims.First(claim => claim.Type == "userName").Value;

            var authUser = dbContext.AuthUsers.FirstOrDefault(
                x => x.IsActive == true
                && x.UnitId == unitId
                && x.UserName == userName
            );

            // A token with no active user for that unit and name produces no log entry.
            if (authUser is null)
            {
                return;
            }

            var request = context.HttpContext.Request;
            var requestBody = await ReadRequestBodyAsync(context);
            // The fallback order is the attribute value, then the action name, then the display
            // name, then the HTTP method.
            var resolvedAction = string.IsNullOrWhiteSpace(_action)
                ? controllerActionDescriptor?.ActionName ?? context.ActionDescriptor.DisplayName ?? request.Method
                : _action;
            // Without a controller descriptor, the second path segment is used, so "/api/orders/5"
            // gives "orders".
            var controllerName = controllerActionDescriptor?.ControllerName ?? GetRouteSegment(request.Path, 2);
            var objectType = string.IsNullOrWhiteSpace(_objectType) ? controllerName : _objectType;
            var resolvedObjectId = ResolveObjectId(request, requestBody, resultContext);
            var controllerAttribute = controllerActionDescriptor?.ControllerTypeInfo
                .GetCustomAttributes(typeof(LogActionFilter), true)
                .Cast<LogActionFilter>()
                .FirstOrDefault();
            var resolvedModule = string.IsNullOrWhiteSpace(_module) ? controllerAttribute?._module : _module;

            // The first non-blank configuration key wins, then the bound options, then the literal
            // default.
            var mongoCollectionName = ResolveSetting(
                configuration,
                "DB_MONGODB_TNTDOCUMENTMANAGEMENTSYSTEM_COLLECTION",
                "DatabaseSettingsMongo:Collection",
                "AppSettings:DatabaseSettingsMongo:Collection"
            ) ?? tokenValidationAppSettings.DatabaseSettingsMongo?.Collection ?? "DMS_Log";
            // A module of "Billing" writes to "Billing_Log" instead of the configured collection.
            var collectionName = string.IsNullOrWhiteSpace(resolvedModule)
                ? mongoCollectionName
                : $"{resolvedModule}_Log";

            var connectionString = ResolveSetting(
                configuration,
                "DB_MONGODB_TNTDOCUMENTMANAGEMENTSYSTEM_CONNECTION_STRING",
                "DatabaseSettingsMongo:ConnectionStringMongo",
                "AppSettings:DatabaseSettingsMongo:ConnectionStringMongo"
            ) ?? tokenValidationAppSettings.DatabaseSettingsMongo?.ConnectionStringMongo;    
            
            var databaseName = ResolveSetting(
                configuration,
                "DB_MONGODB_TNTDOCUMENTMANAGEMENTSYSTEM_DATABASE_NAME",
                "DatabaseSettingsMongo:DatabaseNameMongo",
                "AppSettings:DatabaseSettingsMongo:DatabaseNameMongo"
            ) ?? tokenValidationAppSettings.DatabaseSettingsMongo?.DatabaseNameMongo;
            
            // These exceptions are caught by the outer catch, so missing settings silently skip
            // logging.
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                throw new InvalidOperationException("Mongo log connection string is missing. Set DB_MONGODB_TNTDOCUMENTMANAGEMENTSYSTEM_CONNECTION_STRING or AppSettings:DatabaseSettingsMongo:ConnectionStringMongo.");
            }

            if (string.IsNullOrWhiteSpace(databaseName))
            {
                throw new InvalidOperationException("Mongo log database name is missing. Set DB_MONGODB_TNTDOCUMENTMANAGEMENTSYSTEM_DATABASE_NAME or AppSettings:DatabaseSettingsMongo:DatabaseNameMongo.");
            }

            var logEntryToInsert = new LogDTO
            {
                ObjectId = resolvedObjectId,
                ObjectType = objectType,
                UnitId = authUser.UnitId,
                UserName = authUser.UserName,
                UserId = authUser.Id,
                Action = resolvedAction,
                HttpMethod = request.Method,
                Route = request.Path,
                Controller = controllerName,
                QueryParams = request.QueryString.ToString(),
                RequestBody = requestBody,
                DateTimeAPICall = DateTime.UtcNow,
            };

            // The insert is not awaited; the request completes without waiting for it, and any
            // Mongo error inside is discarded.
            _ = Task.Run(async () =>
            {
                try
                {
                    var mongoClient = new MongoClient(connectionString);
                    var database = mongoClient.GetDatabase(databaseName);
                    var collection = database.GetCollection<BsonDocument>(collectionName);
                    await collection.InsertOneAsync(logEntryToInsert.ToBsonDocument());
                }
                catch
                {
                }
            });
        }
        catch
        {
        }
    }

    public void OnAuthorization(AuthorizationFilterContext context)
    {
        // Method intentionally left empty.
    }

    /// <summary>
    /// Sources are tried in order: the attribute id, the result of a POST, route values, the query
    /// string, and finally the JSON body; null is returned when none parses as an int.
    /// </summary>
    private int? ResolveObjectId(
        HttpRequest request,
        string? requestBody,
        ActionExecutedContext resultContext)
    {
        if (_objectId > 0)
        {
            return _objectId;
        }

        // A POST returning Ok(42) yields 42, and one returning an object whose Id is 7 yields 7.
        if (HttpMethods.IsPost(request.Method) && resultContext.Result is ObjectResult { Value: not null } objectResult)
        {
            var directResultId = TryConvertToInt(objectResult.Value);
            if (directResultId is not null)
            {
                return directResultId;
            }

            var resultIdValue = objectResult.Value.GetType()
                .GetProperty("Id")?
                .GetValue(objectResult.Value);

            var resultId = TryConvertToInt(resultIdValue);
            if (resultId is not null)
            {
                return resultId;
            }
        }

        // Within each key, a route value is checked before the query string.
        foreach (var key in new[] { "id", "Id" })
        {
            if (request.RouteValues.TryGetValue(key, out var routeValue))
            {
                var routeId = TryConvertToInt(routeValue);
                if (routeId is not null)
                {
                    return routeId;
                }
            }

            if (request.Query.TryGetValue(key, out var queryValue))
            {
                var queryId = TryConvertToInt(queryValue.FirstOrDefault());
                if (queryId is not null)
                {
                    return queryId;
                }
            }
        }

        if (!string.IsNullOrWhiteSpace(requestBody))
        {
            try
            {
                // Parse throws on invalid JSON or a top-level array; a missing "id" yields null
                // from TryConvertToInt.
                return TryConvertToInt(JObject.Parse(requestBody).GetValue("id", StringComparison.OrdinalIgnoreCase));
            }
            catch
            {
                // Ignore invalid JSON bodies.
            }
        }

        return null;
    }

    private static async Task<string?> ReadRequestBodyAsync(ActionExecutingContext context)
    {
        var request = context.HttpContext.Request;

        // Only POST, PUT and PATCH bodies are read; other methods return null.
        if (!HttpMethods.IsPost(request.Method)
            && !HttpMethods.IsPut(request.Method)
            && !HttpMethods.IsPatch(request.Method))
        {
            return null;
        }

        // A body already stored in HttpContext.Items is returned as is, without touching the
        // stream.
        if (context.HttpContext.Items.TryGetValue("RequestBody", out var cachedBody))
        {
            return cachedBody as string;
        }

        // A stream that cannot seek is not read, because consuming it would leave nothing for
        // later readers.
        if (!request.Body.CanSeek)
        {
            return null;
        }

        // The stream is rewound before reading and again afterwards, so the position is left at
        // the start for later readers.
        request.Body.Position = 0;
        using var reader = new StreamReader(request.Body, Encoding.UTF8, true, leaveOpen: true);
        var body = await reader.ReadToEndAsync();
        request.Body.Position = 0;

        return body;
    }

    private static int? TryConvertToInt(object? value)
    {
        // "12" gives 12, while "12.5", an empty string or null give null.
        return int.TryParse(Convert.ToString(value), out var parsed) ? parsed : null;
    }

    /// <summary>
    /// Keys are checked in the order passed, and blank values are treated as missing.
    /// </summary>
    private static string? ResolveSetting(IConfiguration configuration, params string[] keys)
        => keys
            .Select(key => configuration[key])
            .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));

    private static string NormalizeToken(string token)
    {
        // Every "Bearer " is removed, in any letter case, before the whitespace and quotes are
        // trimmed.
        return token
            .Replace("Bearer ", "", StringComparison.OrdinalIgnoreCase)
            .Trim()
            .Trim('"');
    }

    private static string GetRouteSegment(PathString path, int index)
    {
        var segments = path.Value?.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // The index is 1-based; with too few segments, an empty string is returned.
        return segments is not null && segments.Length > index - 1 ? segments[index - 1] : string.Empty;
    }
}

/// <summary>
/// ToBsonDocument turns this shape into the stored Mongo document, with the property names as field
/// names.
/// </summary>
public class LogDTO
{
    public int? ObjectId { get; set; }
    public string? ObjectType { get; set; }
    public int? UnitId { get; set; }
    public string? UserName { get; set; }
    public int? UserId { get; set; }
    public string? Action { get; set; }
    public string? HttpMethod { get; set; }
    public string? Route { get; set; }
    public string? Controller { get; set; }
    public string? QueryParams { get; set; }
    public string? RequestBody { get; set; }
    /// <summary>
    /// The filter sets this in UTC after the action has finished, not when the request arrived.
    /// </summary>
    public DateTime DateTimeAPICall { get; set; }
}

public class LogModule
{
    public int Id { get; set; }
    public LogDTO? Log { get; set; }
    public string? Module { get; set; }
}
