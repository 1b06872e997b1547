using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ALDANIX.Business;
using ALDANIX.Business.Interfaces;
using ALDANIX.Business.Settings;
using ALDANIX.Repository.quaroMex;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

var builder = WebApplication.CreateBuilder(args);

// Settings: the data folders are relative to the program's folder.
var settings = builder.Configuration.GetSection("CoreSettings").Get<CoreSettings>();
string FullPath(string path) => string.IsNullOrEmpty(path) ? path : Path.GetFullPath(path, builder.Environment.ContentRootPath);
settings.CacheLocation = FullPath(settings.CacheLocation);
settings.JournalLocation = FullPath(settings.JournalLocation);
settings.ReportingServiceLocation = FullPath(settings.ReportingServiceLocation);
if (settings.ReportingSettings.ServiceToUse == "local")
    settings.ReportingSettings.ReportStorageLocation = FullPath(settings.ReportingSettings.ReportStorageLocation);

var services = builder.Services;
services.AddSingleton(settings);
services.AddControllers().AddNewtonsoftJson();
services.AddMediatR(c => c.RegisterServicesFromAssembly(typeof(Program).Assembly));
services.AddHttpContextAccessor();
services.AddDistributedMemoryCache();
services.AddSession();

var logger = new SlackLogger(settings.SlackSettings);
Common.Logger = logger;
services.AddSingleton<ILogger>(logger);

// The entity repositories, by the entity names the code reaches them with.
var repositories = new Dictionary<string, Type>
{
    ["Key"] = typeof(KeyRepository),
    ["Users"] = typeof(UserInfoRepository),
    ["Facility"] = typeof(FacilityRepository),
};
var listing = new RepositoryListing();
foreach (var repo in repositories)
{
    services.AddSingleton(repo.Value);
    listing.RepoTypes[repo.Key] = repo.Value.AssemblyQualifiedName;
}
services.AddSingleton(listing);
services.AddSingleton<UsersRepository>();
services.AddSingleton<IUserRepository>(sp => sp.GetRequiredService<UsersRepository>());
services.AddSingleton<Journalizer>();
services.AddSingleton<DataRequestRepository>();
services.AddSingleton<GridViewRepository>();
services.AddSingleton<FormRepository>();
services.AddSingleton<ResourcesRepository>();
services.AddSingleton<LoginPageRepository>();
services.AddSingleton<RolesRepository>();
services.AddSingleton<PasswordPolicyRepository>();
services.AddSingleton<ExtensionService>();
services.AddScoped<EntityManager>();

var app = builder.Build();

SessionManager.Configure(app.Services.GetRequiredService<IHttpContextAccessor>(), settings);

// Keys first: every other repository reads its last key while it starts.
var keys = app.Services.GetRequiredService<KeyRepository>();
keys.Setup("Key", app.Services);
keys.Startup();
while (!keys.IsReady) System.Threading.Thread.Sleep(10);
var users = app.Services.GetRequiredService<UsersRepository>();
users.Setup(settings, app.Services);
users.Start();
var entities = new EntityManager(settings, app.Services);
entities.StartRepositories();
// Serve once every repository has loaded its records.
while (listing.RepoTypes.Keys.Any(name => !entities.GetRepository(name).IsReady)) System.Threading.Thread.Sleep(10);

app.UseSession();
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
app.Run();

public partial class Program { }
