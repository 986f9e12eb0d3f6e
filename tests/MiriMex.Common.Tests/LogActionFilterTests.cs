using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using MiriMex.Authenticator.TokenValidation.Models;
using MiriMex.Authenticator.TokenValidation.Models.ContextGeneral;
using MiriMex.Common.Models;
using MongoDB.Bson;
using MongoStandIn;

namespace MiriMex.Common.Tests;

public sealed class LogActionFilterTests : IDisposable
{
    private readonly string _authDatabase = Path.Combine(Path.GetTempPath(), $"auth-{Guid.NewGuid():N}.db");
    private readonly MongoServer _mongo = new(0);
    private readonly WebApplicationFactory<Program> _factory;
    private readonly AuthUser _activeUser = new() { UnitId = 7, UserName = "ana", IsActive = true };

    public LogActionFilterTests()
    {
        _factory = new WebApplicationFactory<Program>().WithWebHostBuilder(builder => builder
            .UseSetting("ConnectionStrings:AuthDatabase", $"Data Source={_authDatabase}")
            .UseSetting("AppSettings:DatabaseSettingsMongo:ConnectionStringMongo", $"mongodb://127.0.0.1:{_mongo.Port}"));
        using var scope = _factory.Services.CreateScope();
        var authDbContext = scope.ServiceProvider.GetRequiredService<AuthApplicationDbContext>();
        authDbContext.AddRange(_activeUser, new AuthUser { UnitId = 7, UserName = "bob", IsActive = false });
        authDbContext.SaveChanges();
    }

    [Fact]
    public async Task Put_by_an_active_user_logs_one_document_in_the_configured_collection()
    {
        const string body = "{\"title\":\"<b>Contract</b> 2026\"}";

        var response = await Client("ana").PutAsync("/api/documents/42", new StringContent(body, Encoding.UTF8, "application/json"));

        Assert.Equal("Contract 2026", (await response.Content.ReadFromJsonAsync<Result<string>>())!.Data);
        var log = Assert.Single(await StoredAsync("Example_Log", 1));
        Assert.Equal(("Update", "Document", 42, _activeUser.Id, 7, "ana", body),
            (log["Action"].AsString, log["ObjectType"].AsString, log["ObjectId"].AsInt32, log["UserId"].AsInt32,
                log["UnitId"].AsInt32, log["UserName"].AsString, log["RequestBody"].AsString));
    }

    [Fact]
    public async Task Upload_logs_one_document_in_its_module_and_rejects_a_disallowed_extension()
    {
        var response = await Client("ana").PostAsync("/api/documents/upload", Files("notes.txt"));

        Assert.Equal(["notes.txt"], (await response.Content.ReadFromJsonAsync<Result<List<string>>>())!.Data!);
        Assert.Equal("Upload", Assert.Single(await StoredAsync("DMS_Log", 1))["Action"].AsString);
        Assert.Single(_mongo.Collections.Values.SelectMany(documents => documents));

        var rejected = await Client("ana").PostAsync("/api/documents/upload", Files("run.exe"));

        Assert.Equal(HttpStatusCode.BadRequest, rejected.StatusCode);
        Assert.Equal("ExtensionNotAllowed", (await rejected.Content.ReadFromJsonAsync<ProblemDetails>())!.Type);
    }

    [Fact]
    public async Task Nothing_is_logged_without_a_token_or_for_an_inactive_user()
    {
        foreach (var client in new[] { Client(null), Client("bob") })
        {
            var response = await client.PutAsJsonAsync("/api/documents/42", new { title = "<b>Draft</b>" });
            Assert.Equal("Draft", (await response.Content.ReadFromJsonAsync<Result<string>>())!.Data);
        }

        await Client("ana").PutAsJsonAsync("/api/documents/42", new { title = "Final" });

        Assert.Equal("ana", Assert.Single(await StoredAsync("Example_Log", 1))["UserName"].AsString);
        Assert.Single(_mongo.Collections.Values.SelectMany(documents => documents));
    }

    public void Dispose()
    {
        _factory.Dispose();
        _mongo.Dispose();
        SqliteConnection.ClearAllPools();
        File.Delete(_authDatabase);
    }

    private HttpClient Client(string? userName)
    {
        var client = _factory.CreateClient();
        if (userName is not null)
        {
            var token = new JwtSecurityToken(claims: [new Claim("unitId", "7"), new Claim("userName", userName)]);
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", new JwtSecurityTokenHandler().WriteToken(token));
        }

        return client;
    }

    private static MultipartFormDataContent Files(string fileName)
        => new() { { new ByteArrayContent("hello"u8.ToArray()), "files", fileName } };

    private async Task<BsonDocument[]> StoredAsync(string collection, int count)
    {
        for (var attempt = 0; attempt < 100 && StoredIn(collection).Length < count; attempt++)
        {
            await Task.Delay(100);
        }

        return StoredIn(collection);
    }

    private BsonDocument[] StoredIn(string collection)
        => [.. _mongo.Collections.GetValueOrDefault($"MiriMex.{collection}") ?? []];
}
