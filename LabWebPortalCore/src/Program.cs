/*
 * Starts the web portal by reading CoreSettings, resolving its data folders against the content
 * root, and registering the settings, MediatR handlers, session, cookie sign-in with an OpenID
 * Connect challenge, the entity repositories and the JSON-file stores. After the build,
 * repositories start in a fixed order: keys, then user records, then the user store, then every
 * listed repository. The program blocks until all of them are ready, then recovers sync files and
 * sets up registrations and extensions. Hangfire then sends notifications every minute and dumps
 * all repositories daily, a dump also runs on shutdown, and the request pipeline is mapped and
 * run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ALDANIX.Business;
using ALDANIX.Business.Entity;
using ALDANIX.Business.Interfaces;
using ALDANIX.Business.Settings;
using ALDANIX.Repository.quaroMex;
using ALDANIX.Repository.quaroMex.Managers;
using Hangfire;
using LabWebPortalCore.Managers;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

// ExcelDataReader reads the code pages of older sheets.
System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
var builder = WebApplication.CreateBuilder(args);

// Settings: the data folders are relative to the program's folder.
var settings = builder.Configuration.GetSection("CoreSettings").Get<CoreSettings>();
// A null or empty setting passes through unchanged, a relative path such as "Cache" becomes a full
// path under ContentRootPath, and an absolute path comes back only normalized.
string FullPath(string path) => string.IsNullOrEmpty(path) ? path : Path.GetFullPath(path, builder.Environment.ContentRootPath);
settings.CacheLocation = FullPath(settings.CacheLocation);
settings.JournalLocation = FullPath(settings.JournalLocation);
settings.ReportingServiceLocation = FullPath(settings.ReportingServiceLocation);
// The report storage folder is resolved only when reports are served locally; for any other
// service it keeps its configured value.
if (settings.ReportingSettings.ServiceToUse == "local")
    settings.ReportingSettings.ReportStorageLocation = FullPath(settings.ReportingSettings.ReportStorageLocation);

var services = builder.Services;
// The instance registered is the one whose paths were just resolved, so every consumer sees full
// paths.
services.AddSingleton(settings);
services.AddControllers().AddNewtonsoftJson();
services.AddMediatR(c => c.RegisterServicesFromAssembly(typeof(Program).Assembly));
services.AddHttpContextAccessor();
services.AddDistributedMemoryCache();
services.AddSession();
services.AddAuthentication(o =>
    {
        o.DefaultScheme = CookieAuthenticationDefaults.AuthenticationScheme;
        // Sign-in state lives in the cookie scheme, while a challenge for an unauthenticated
        // request is sent to the OpenID Connect scheme registered below under this name.
        o.DefaultChallengeScheme = "Auth0";
    })
    .AddCookie()
    .AddOpenIdConnect("Auth0", o =>
    {
        o.Authority = settings.SSOSettings.Domain;
        o.ClientId = settings.SSOSettings.ClientId;
        o.ClientSecret = settings.SSOSettings.ClientSecret;
        // HTTPS metadata is demanded only when the Authority begins with the lower-case "https";
        // an http Authority is accepted as is.
        o.RequireHttpsMetadata = o.Authority.StartsWith("https");
        // Over plain http (the local stand-in) the correlation and nonce cookies must not be secure-only.
        o.CorrelationCookie.SecurePolicy = o.NonceCookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;
        // The authorization code flow is used, and SaveTokens keeps the returned tokens in the
        // authentication properties stored with the sign-in cookie.
        o.ResponseType = "code";
        o.SaveTokens = true;
        o.Scope.Add("email");
    });

// The same logger object serves static code through Common.Logger and injected code through
// ILogger.
var logger = new SlackLogger(settings.SlackSettings);
Common.Logger = logger;
services.AddSingleton<ILogger>(logger);

// The entity repositories, by the entity names the code reaches them with.
var repositories = new Dictionary<string, Type>
{
    ["Key"] = typeof(KeyRepository),
    ["Users"] = typeof(UserInfoRepository),
    ["Analyte"] = typeof(AnalyteRepository),
    ["AnimalOrder"] = typeof(AnimalOrderRepository),
    ["Attachment"] = typeof(AttachmentRepository),
    ["AuditTrail"] = typeof(AuditTrailRepository),
    ["Comment"] = typeof(CommentRepository),
    ["Contact"] = typeof(ContactRepository),
    ["Drug"] = typeof(DrugRepository),
    ["EnvironmentalOrder"] = typeof(ALDANIX.Repository.quaroMex.Environmental.EnvironmentalOrderRepository),
    ["EpiPriority"] = typeof(EpiPriorityRepository),
    ["EpiProgram"] = typeof(EpiProgramRepository),
    ["EpiQuestion"] = typeof(EpiQuestionRepository),
    ["EpiState"] = typeof(EpiStateRepository),
    ["EpiStatus"] = typeof(EpiStatusRepository),
    ["Facility"] = typeof(FacilityRepository),
    ["Failure"] = typeof(FailureRepository),
    ["IcdCode"] = typeof(IcdCodeRepository),
    ["InsuranceProvider"] = typeof(InsuranceProviderRepository),
    ["Job"] = typeof(ALDANIX.Repository.quaroMex.Environmental.JobRepository),
    ["LabContact"] = typeof(LabContactRepository),
    ["LabLocation"] = typeof(LabLocationRepository),
    ["Language"] = typeof(LanguageRepository),
    ["Location"] = typeof(ALDANIX.Repository.quaroMex.Environmental.LocationRepository),
    ["Namespace"] = typeof(NamespaceRepository),
    ["NamespaceTranslation"] = typeof(NamespaceTranslationRepository),
    ["Notification"] = typeof(NotificationRepository),
    ["NotificationPreference"] = typeof(NotificationPreferenceRepository),
    ["OldForm"] = typeof(OldFormRepository),
    ["OrderResult"] = typeof(OrderResultRepository),
    ["PacCode"] = typeof(ALDANIX.Repository.quaroMex.Environmental.PacCodeRepository),
    ["Patient"] = typeof(PatientRepository),
    ["PatientInsurance"] = typeof(PatientInsuranceRepository),
    ["PendingOrder"] = typeof(PendingOrderRepository),
    ["Physician"] = typeof(PhysicianRepository),
    ["Report"] = typeof(ReportRepository),
    ["Result"] = typeof(ResultRepository),
    ["Sample"] = typeof(ALDANIX.Repository.quaroMex.Environmental.SampleRepository),
    ["SampleTest"] = typeof(ALDANIX.Repository.quaroMex.Environmental.SampleTestRepository),
    ["StaticData"] = typeof(StaticDataRepository),
    ["SupplyOrder"] = typeof(ALDANIX.Repository.quaroMex.Environmental.SupplyOrderRepository),
    ["Test"] = typeof(TestRepository),
    ["TestOrder"] = typeof(TestOrderRepository),
    ["TestProfile"] = typeof(TestProfileRepository),
    ["Translation"] = typeof(TranslationRepository),
};
// Each entity name is recorded with its repository's assembly-qualified type name, and these names
// are the ones waited on once the repositories start.
var listing = new RepositoryListing();
foreach (var repo in repositories)
{
    // Each repository is registered as a singleton of its concrete type, so resolving
    // KeyRepository or UserInfoRepository below returns the instance the listing names.
    services.AddSingleton(repo.Value);
    listing.RepoTypes[repo.Key] = repo.Value.AssemblyQualifiedName;
}
services.AddSingleton(listing);
services.AddSingleton<UsersRepository>();
// These registrations forward to the existing singleton, so the interface and the concrete type
// share one instance instead of creating a second one.
services.AddSingleton<IUserRepository>(sp => sp.GetRequiredService<UsersRepository>());
services.AddSingleton<ALDANIX.Business.Translation.ITranslationManager>(sp => sp.GetRequiredService<TranslationRepository>());
services.AddSingleton<Journalizer>();
// The stores kept in JSON files.
services.AddSingleton<BatchRequestRepository>();
services.AddSingleton<BatchUploadRepository>();
services.AddSingleton<DashboardPageRepository>();
services.AddSingleton<DataRequestRepository>();
services.AddSingleton<FileBasedRepository>();
services.AddSingleton<FormRepository>();
services.AddSingleton<GridViewRepository>();
services.AddSingleton<HelpPageRepository>();
services.AddSingleton<LoginPageRepository>();
services.AddSingleton<PasswordPolicyRepository>();
services.AddSingleton<ResourcesRepository>();
services.AddSingleton<RolesRepository>();
services.AddSingleton<TilesRepository>();
services.AddSingleton<ExtensionService>();
services.AddSingleton<QueueProcessor>();
// Batch items run as Hangfire jobs, on the QueueProcessor registered above.
services.AddHangfire(c => c.UseInMemoryStorage());
// The server takes jobs only from these three queues, and with in-memory storage, queued or
// recurring jobs do not survive a restart.
services.AddHangfireServer(o => o.Queues = new[] { "batch", "pdfqueue", "default" });
// Transient: the repositories reach these from the root provider; each captures the session user.
services.AddTransient<EntityManager>();
services.AddTransient<NotificationsManager>();
// The plug-ins reach these repositories as GenericRepository<T>.
services.AddSingleton<GenericRepository<PatientInfo>>(sp => sp.GetRequiredService<PatientRepository>());
services.AddSingleton<GenericRepository<PendingOrderInfo>>(sp => sp.GetRequiredService<PendingOrderRepository>());
services.AddSingleton<GenericRepository<TestOrderInfo>>(sp => sp.GetRequiredService<TestOrderRepository>());

var app = builder.Build();

SessionManager.Configure(app.Services.GetRequiredService<IHttpContextAccessor>(), settings);

// Keys first: every other repository reads its last key while it starts.
var keys = app.Services.GetRequiredService<KeyRepository>();
keys.Setup("Key", app.Services);
keys.Startup();
// The lambda ignores the name, because only the key repository is started at this point.
WaitUntilReady(new[] { "Key" }, name => keys.IsReady);
// The user records start before the user store: a first start saves its admin user through them.
var userInfos = app.Services.GetRequiredService<UserInfoRepository>();
userInfos.Setup("Users", app.Services);
userInfos.Startup();
var users = app.Services.GetRequiredService<UsersRepository>();
users.Setup(settings, app.Services);
users.Start();
// This instance is built directly with the built provider, and its DumpAll is the one registered
// for shutdown.
var entities = new EntityManager(settings, app.Services);
entities.StartRepositories();
// Serve once every repository has loaded its records.
WaitUntilReady(listing.RepoTypes.Keys, name => entities.GetRepository(name).IsReady);
// Sync files are recovered only once every repository has loaded.
entities.RecoverSyncFiles();
RegistrationManager.Setup(app.Services);
new ServiceExtensionManager().Setup(settings.Extensions, settings, app.Services);
// Queued notifications go out every minute.
app.Services.GetRequiredService<IRecurringJobManager>().AddOrUpdate<NotificationsManager>("notifications", m => m.SendNotifications(0), Cron.Minutely());
// Every repository writes what it holds once a day and when the program stops.
app.Services.GetRequiredService<IRecurringJobManager>().AddOrUpdate<EntityManager>("dump", m => m.DumpAll(), Cron.Daily());
app.Lifetime.ApplicationStopping.Register(entities.DumpAll);

// Session comes before authentication and authorization, and authorization follows authentication
// so that the signed-in user is known when access is checked.
app.UseSession();
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
app.Run();

// A repository loads on a background task that ends without IsReady when its load throws: the start
// then stops with the names of those not ready instead of waiting for ever.
static void WaitUntilReady(IEnumerable<string> names, Func<string, bool> isReady)
{
    var waited = System.Diagnostics.Stopwatch.StartNew();
    // Readiness is polled every 10 ms, and each pass re-evaluates every name, including those
    // already ready.
    while (names.Any(name => !isReady(name)))
    {
        // For example, if Key is ready but Users is not after 61 seconds, the exception lists only
        // "Users".
        if (waited.Elapsed > TimeSpan.FromMinutes(1))
            throw new InvalidOperationException("Repositories not ready after a minute: " + string.Join(", ", names.Where(name => !isReady(name))));
        System.Threading.Thread.Sleep(10);
    }
}

public partial class Program { }
