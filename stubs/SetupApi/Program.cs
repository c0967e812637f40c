// Stand-in for the company API that `-init TOKEN` asks for the worker's settings (see README).
// For a token that appsettings.json's Tokens section knows, it answers that token's MQ settings,
// encrypted with Worker.Encrypt and the key that Worker derives from the host name; else 401.
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using in_ad_sync_worker;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

var app = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory }).Build();

app.MapGet("/company/verif_ad_setup_token/{host}", (string host, HttpRequest request) =>
{
    var settings = app.Configuration.GetSection("Tokens:" + request.Headers["x-access-token"]);
    if (!settings.Exists())
    {
        return Results.Unauthorized();
    }
    var config = JsonSerializer.Serialize(settings.Get<Syvidex_Config>(), new JsonSerializerOptions { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull });
    return Results.Json(new { data = new { config = Worker.Encrypt(config, host.ToLower().PadLeft(32, 'X')) } });
});

app.Run();
