/*
 * Runs a sample web app over a SQLite database. It registers data access, file storage, Razor
 * components, user auth, the user controller guarded by "admin", projects, localization, CORS,
 * dynamic controllers and Swagger. It then seeds an admin user, builds the middleware pipeline,
 * and adds a /login endpoint that answers the token a login leaves in its cookie.
 */
using Framework.Core.Acc;
using Framework.Core.Auth;
using Framework.Core.Controller;
using Framework.Core.DB;
using Framework.Core.Localization;
using Framework.Core.Logger;
using Framework.Core.Proj;
using Framework.Core.Utils;
using Microsoft.EntityFrameworkCore;

LogUtil.Create();
var builder = WebApplication.CreateBuilder(args);
builder.AddLogger();

var services = builder.Services;
services.AddDbContext<ExampleDb>(o => o.UseSqlite(builder.Configuration.GetConnectionString("Default")));
services.AddDbRepo<ExampleDb>();
services.AddFileStorage();
services.AddRazorComponents().AddInteractiveServerComponents();
services.AddUserAuth(builder.Configuration, true);
services.RegisterUserControllerAuth("admin");
services.AddProject();
services.AddMLocalization();
services.AddCorsEx(builder.Configuration);
services.AddDynControllers();
services.AddSwaggerGenWithAuth("Framework.Core example", "v1");

var app = builder.Build();
// The seed adds the admin user only when no user of that name exists, so starting again over the
// same database file adds no duplicate.
app.Services.SeedDb<ExampleDb>(db => {
    if (!db.GetTbl<User>().Any(x => x.Name == "admin"))
        db.Add(new User { Name = "admin", Password = UserEx.EncryptPassword("admin"), Permissions = "admin" });
});

app.UseRequestLogger();
app.UseStaticFiles();
app.UseStaticImageRedirector();
app.UseCorsEx(app.Environment.IsDevelopment());
app.UseRequestLocalization();
app.UseUserAuth();
app.UseSwagger();
app.UseSwaggerUI();
app.MapControllers();

// Logs a user in and answers the PT token, to try GET /User/get with it
app.MapPost("/login", async (UserAuthDTO req, IUserService<User, UserDTO> users, IBrowserCookie cookies) => {
    // LoginAsync writes the PT cookie, which is read back here as the answer; a refused login
    // arrives as RestException and becomes a 400 carrying its DTO.
    try {
        await users.LoginAsync(req.Name!, req.Password!);
        return Results.Ok(await cookies.GetStringAsync("PT"));
    } catch (RestException e) {
        return Results.BadRequest(new RestExceptionDTO(e));
    }
});

app.Run();

/// <summary>
/// ExampleDb adds nothing to DynamicDbContext; it only gives the context its own type, under which
/// AddDbContext and AddDbRepo register it.
/// </summary>
class ExampleDb(DbContextOptions<ExampleDb> options) : DynamicDbContext(options);
