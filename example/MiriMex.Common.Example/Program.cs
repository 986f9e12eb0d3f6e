// The example web service: it hosts MiriMex.Common as a MiriMex web service does.
using Microsoft.EntityFrameworkCore;
using MiriMex.Authenticator.TokenValidation.Configurations;
using MiriMex.Authenticator.TokenValidation.Models.ContextGeneral;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddControllers();
builder.Services.Configure<TokenValidationAppSettings>(builder.Configuration.GetSection("AppSettings"));
builder.Services.AddDbContext<IAuthApplicationDbContext, AuthApplicationDbContext>(
    options => options.UseSqlite(builder.Configuration.GetConnectionString("AuthDatabase")));

var app = builder.Build();
using (var scope = app.Services.CreateScope())
{
    scope.ServiceProvider.GetRequiredService<AuthApplicationDbContext>().Database.EnsureCreated();
}

app.Use((context, next) =>
{
    context.Request.EnableBuffering();
    return next(context);
});
app.MapControllers();
app.Run();

/// <summary>
/// The example web service, public for its tests.
/// </summary>
public partial class Program;
