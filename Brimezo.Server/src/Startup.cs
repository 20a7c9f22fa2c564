/*
 * Sets up the ASP.NET Core host in two phases that the runtime calls in order. ConfigureServices
 * registers the SQL Server contexts, Identity with JWT bearer authentication, a SQL Server Serilog
 * sink, SignalR, rate limiting, Hangfire, typed HTTP clients and the domain services. Configure
 * then builds the request pipeline and maps the endpoints. DeploymentPolicy flags read from
 * configuration decide what runs on each instance. Initialize gates migrations, seeders, MongoDB
 * index creation and asset seeding. RunJobs gates the Hangfire server, the job hosted services and
 * the recurring OCR sweep. Configure resolves DbContexts, loggers and the job manager, so they
 * must be registered in ConfigureServices.
 */
using AutoMapper;
using Hangfire;
using Hangfire.SqlServer;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.IdentityModel.Tokens;
using MongoDB.Driver;
using Newtonsoft.Json;
using Brimezo.Client.Helpers;
using Brimezo.Server.Contexts;
using Serilog;
using Serilog.Sinks.MSSqlServer;
using Swashbuckle.AspNetCore.SwaggerGen;
using Microsoft.AspNetCore.RateLimiting;
using System.Threading.RateLimiting;
using System.Text;
using System.Linq;
using System.Data;
using System.IO;
using System.Net.Http;
using Brimezo.Shared.Models.HangFire;
using Brimezo.Server.Helpers;
using Brimezo.Server.Middleware;
using Brimezo.Shared.Helpers;
using Microsoft.AspNetCore.SignalR;
using Brimezo.Server.Hubs;
using Serilog.Context;
using Brimezo.Server.Services.Restaurante;
using Brimezo.Server.Services.MercadoLibre;
using Brimezo.Server.Services.Observability;
using Brimezo.Server.Services.Deployment;
using Brimezo.Server.Services.Impresion;
using Brimezo.Server.Services.Ocr;
using Brimezo.Server.Services.Inventario;
using Brimezo.Server.Services.Folios;
using Brimezo.Server.Services.Conciliacion;
using Brimezo.Server.Services.Contabilidad;
using Brimezo.Server.Services.Assets;
using Brimezo.Server.Services.Gastos;
using Brimezo.Server.Services.Crm;
using Brimezo.Server.Services.Facturacion;
using Brimezo.Server.Services.WhatsApp;
using Brimezo.Server.Services.Embarques;
using Brimezo.Server.Services.Reportes;
using Brimezo.Server.Services.Sua;
namespace Brimezo.Server
{
    /// <summary>
    /// The configuration passed to the constructor is the only state that ConfigureServices and
    /// Configure share; every feature switch below is read from it.
    /// </summary>
    public class Startup
    {
        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        public IConfiguration Configuration { get; }

        // This method gets called by the runtime. Use this method to add services to the container.
        public void ConfigureServices(IServiceCollection services)
        {
            // Both policy checks run before any registration, so whatever they enforce on the
            // configuration is checked before a single service is added.
            DeploymentPolicy.Validate(Configuration);
            LocalRestaurantPolicy.Validate(Configuration);
            // Lets scoped and singleton services read the current request's HttpContext; outside a
            // request the accessor yields no context.
            services.AddHttpContextAccessor();
            services.AddScoped<RestauranteService>();
            services.AddScoped<RestauranteCobroService>();
            services.AddScoped<RestauranteTicketService>();
            services.AddScoped<RestauranteImpresionService>();
            services.AddScoped<RestauranteVinculacionImpresionService>();
            services.Configure<MercadoLibreOptions>(Configuration.GetSection("MercadoLibre"));
            // Typed client with a 30-second timeout. With AllowAutoRedirect off, 3xx responses
            // reach MercadoLibreApi as they are instead of being followed by the handler.
            services.AddHttpClient<MercadoLibreApi>(client =>
            {
                client.Timeout = TimeSpan.FromSeconds(30);
            }).ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
            {
                AllowAutoRedirect = false
            });
            services.AddScoped<IMercadoLibreAccountLock, MercadoLibreAccountLock>();
            services.AddScoped<MercadoLibreService>();

            // All instances share one data-protection application name. When
            // EmailIntake:DataProtectionKeyPath is set, keys go to that directory, so protected
            // payloads stay readable across restarts and by every instance using the same
            // directory. When it is blank, the framework's default key storage is used.
            var dataProtectionBuilder = services
                .AddDataProtection()
                .SetApplicationName("Brimezo");
            var dataProtectionKeyPath = Configuration["EmailIntake:DataProtectionKeyPath"];
            if (!string.IsNullOrWhiteSpace(dataProtectionKeyPath))
            {
                dataProtectionBuilder.PersistKeysToFileSystem(new DirectoryInfo(dataProtectionKeyPath));
            }

            services.Configure<PerformanceMonitoringOptions>(
                Configuration.GetSection("PerformanceMonitoring"));
            // Both singletons are shared process-wide. The interceptor is resolved from the
            // provider inside each DbContext registration, so every context instance reports into
            // the same object.
            services.AddSingleton<PerformanceMetrics>();
            services.AddSingleton<DatabasePerformanceInterceptor>();

            // Usa AddDbContext en lugar de AddDbContextPool para evitar errores de ConfigureAwait en el Pool
            services.AddDbContext<ApplicationDbContext>((serviceProvider, options) =>
            {
                // Transient SQL errors are retried up to 5 times, with each delay capped at 10
                // seconds; a null errorNumbersToAdd keeps only the provider's built-in transient
                // list. With a retrying strategy, EF Core rejects user-started transactions unless
                // they run through the context's execution strategy.
                options.UseSqlServer(
                    Configuration.GetConnectionString("SqlConnection"),
                    sql => sql.EnableRetryOnFailure(
                        maxRetryCount: 5,
                        maxRetryDelay: TimeSpan.FromSeconds(10),
                        errorNumbersToAdd: null));

                // Ignoring PendingModelChangesWarning keeps Database.Migrate in Configure from
                // being stopped when the model and the last migration differ. The second id
                // silences the warning about ignored Include calls on base navigations.
                options
                    .AddInterceptors(serviceProvider.GetRequiredService<DatabasePerformanceInterceptor>())
                    .ConfigureWarnings(w => w.Ignore(Microsoft.EntityFrameworkCore.Diagnostics.RelationalEventId.PendingModelChangesWarning, Microsoft.EntityFrameworkCore.Diagnostics.CoreEventId.NavigationBaseIncludeIgnored));
            });
            // Same retry settings and shared interceptor as the main context, but without the
            // ignored warnings, so this context reports them normally.
            services.AddDbContext<AsistenciaCarpinteriaDB>((serviceProvider, options) =>
            {
                options.UseSqlServer(
                    Configuration.GetConnectionString("AsistenciaCarpinteriaDB"),
                    sql => sql.EnableRetryOnFailure(
                        maxRetryCount: 5,
                        maxRetryDelay: TimeSpan.FromSeconds(10),
                        errorNumbersToAdd: null));

                options.AddInterceptors(serviceProvider.GetRequiredService<DatabasePerformanceInterceptor>());
            });

            // Configuración mínima de Identity, sin cookies
            services.AddIdentity<ApplicationUser, IdentityRole>(options =>
            {
                // A password needs at least 8 characters with a digit, a lowercase letter, an
                // uppercase letter and a symbol. For example "Abcdefg1" is rejected for lacking a
                // symbol, while "Abcdefg1!" passes. Emails must be unique, and sign-in needs a
                // confirmed email.
                options.Password.RequiredLength = 8;
                options.Password.RequireDigit = true;
                options.Password.RequireLowercase = true;
                options.Password.RequireNonAlphanumeric = true;
                options.Password.RequireUppercase = true;
                options.User.RequireUniqueEmail = true;
                options.SignIn.RequireConfirmedEmail = true;
            })
            .AddEntityFrameworkStores<ApplicationDbContext>()
            .AddDefaultTokenProviders();

            // Configuración de autenticación por JWT
            services.AddAuthentication(options =>
            {
                // All four default schemes point at the JWT handler. Unauthenticated requests
                // therefore get a 401 challenge and forbidden ones a 403, with no cookie
                // redirects.
                options.DefaultScheme = "Bearer";
                options.DefaultAuthenticateScheme = "Bearer";
                options.DefaultChallengeScheme = "Bearer";
                options.DefaultForbidScheme = "Bearer";
            })
            .AddJwtBearer(options =>
            {
                // The signing key is the UTF-8 bytes of jwt:key, and token lifetime is enforced.
                // With ClockSkew at zero, a token is rejected the moment its exp passes instead of
                // after the framework's default five-minute grace.
                options.TokenValidationParameters = new TokenValidationParameters
                {
                    ValidateIssuer = false,
                    ValidateAudience = false,
                    ValidateLifetime = true,
                    ValidateIssuerSigningKey = true,
                    IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(Configuration["jwt:key"])),
                    ClockSkew = TimeSpan.Zero
                };

                // After the signature and lifetime checks pass,
                // PortalAccessMiddleware.ValidateTokenAsync gets the validated token and can still
                // fail the authentication.
                options.Events = new JwtBearerEvents
                {
                    OnTokenValidated = PortalAccessMiddleware.ValidateTokenAsync,
                    OnMessageReceived = context =>
                    {
                        // SignalR clients sending over WebSockets or server-sent events put the
                        // token in the access_token query value. It is taken only for paths under
                        // /presenceHub, for example /presenceHub/negotiate?access_token=abc. On
                        // any other path the query value is ignored, and the token must come from
                        // the Authorization header.
                        var accessToken = context.Request.Query["access_token"];
                        var path = context.HttpContext.Request.Path; // Ruta completa, por ejemplo: "/presenceHub/negotiate..."

                        if (!string.IsNullOrEmpty(accessToken) &&
                            path.StartsWithSegments("/presenceHub"))
                        {
                            context.Token = accessToken;
                        }
                        return Task.CompletedTask;
                    }
                };
            });


            // Create A Logger
            services.AddSingleton<Serilog.ILogger>(options =>
            {
                // The sink writes to the Logs table and adds nullable InquilinoId and ClienteId
                // (uniqueidentifier) columns plus UserId (varchar 450). The sink fills these from
                // matching LogContext properties, such as the ones pushed by the middleware in
                // Configure.
                var connectionString = Configuration["Serilog:DefaultConnection"];
                var columnOptions = new ColumnOptions();
                columnOptions.AdditionalColumns = new System.Collections.ObjectModel.Collection<SqlColumn>
            { new SqlColumn() { ColumnName = "InquilinoId", DataType = SqlDbType.UniqueIdentifier, AllowNull = true },
            new SqlColumn(){ ColumnName = "ClienteId", DataType = SqlDbType.UniqueIdentifier, AllowNull = true },
            new SqlColumn(){ ColumnName = "UserId", DataType = SqlDbType.VarChar, DataLength = 450, AllowNull = true } // Columna adicional para almacenar el ID del usuario
            };
                // The Logs table is created automatically unless the deployment is managed. An
                // explicit Serilog:AutoCreateSqlTable value overrides that default either way.
                var sinkOptions = new MSSqlServerSinkOptions
                {
                    TableName = "Logs",
                    AutoCreateSqlTable = Configuration.GetValue(
                        "Serilog:AutoCreateSqlTable",
                        !DeploymentPolicy.Managed(Configuration))
                };
                // Both the logger minimum and the sink restriction are Warning, so Information and
                // Debug events are dropped before any database write.
                return new LoggerConfiguration().MinimumLevel.Warning()
                    .Enrich.FromLogContext()
                    .WriteTo.MSSqlServer(connectionString, sinkOptions, restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Warning, columnOptions: columnOptions)
                    .CreateLogger();
            });
            // Reemplaza el proveedor ILoggerProvider por Serilog
            services.AddSingleton<ILoggerProvider>(options =>
            {
                // Framework ILogger output is routed into the same Serilog singleton, so warnings
                // from ILogger<T> consumers reach the same Logs table.
                var logger = options.GetRequiredService<Serilog.ILogger>();
                return new Serilog.Extensions.Logging.SerilogLoggerProvider(logger);
            });

            // SignalR
            services.AddSignalR();
            // The user-id provider decides which user a hub connection belongs to, which is what
            // Clients.User(...) targeting matches against.
            services.AddSingleton<IUserIdProvider, MapeoConexionHubAspUser>();
            services.AddSingleton<Brimezo.Server.Helpers.Presencia.IServicioPresencia, Brimezo.Server.Helpers.Presencia.ServicioPresencia>();
            // ConexionesAgentes is a singleton, so its state lives for the process and is shared
            // by every scoped NotificadorAgentesSignalR and ColaImpresion.
            services.AddSingleton<ConexionesAgentes>();
            services.AddScoped<INotificadorAgentes, NotificadorAgentesSignalR>();
            services.AddScoped<ColaImpresion>();
            services.AddSingleton<Brimezo.Server.Services.BravoTro.FirmaPoliticasBravoTro>();

            services.AddRateLimiter(options =>
            {
                // Only endpoints that opt into "print-agent-pairing" are limited. Each client IP
                // gets a fixed one-minute window of 60 requests with no queue, so the 61st request
                // in that minute is rejected at once with 429. Requests without a remote address
                // all share the "desconocido" partition.
                options.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
                options.AddPolicy("print-agent-pairing", http =>
                    RateLimitPartition.GetFixedWindowLimiter(
                        http.Connection.RemoteIpAddress?.ToString() ?? "desconocido",
                        _ => new FixedWindowRateLimiterOptions
                        {
                            PermitLimit = 60,
                            Window = TimeSpan.FromMinutes(1),
                            QueueLimit = 0
                        }));
            });

            // Job storage uses the Hangfire connection string, or SqlConnection when that is
            // absent. Schema preparation defaults to on unless the deployment is managed, and
            // Hangfire:PrepareSchemaIfNecessary overrides it. Every instance can enqueue jobs
            // because storage is always registered.
            services.AddHangfire(config => config.SetDataCompatibilityLevel(Hangfire.CompatibilityLevel.Version_170)
            .UseSimpleAssemblyNameTypeSerializer()
            .UseDefaultTypeSerializer()
            .UseSqlServerStorage(
                Configuration.GetConnectionString("Hangfire")
                ?? Configuration.GetConnectionString("SqlConnection"),
                new SqlServerStorageOptions
                {
                    PrepareSchemaIfNecessary = Configuration.GetValue(
                        "Hangfire:PrepareSchemaIfNecessary",
                        !DeploymentPolicy.Managed(Configuration))
                }));

            if (DeploymentPolicy.RunJobs(Configuration))
            {
                // Only RunJobs instances process jobs. Hangfire polls queues in the listed order,
                // so this machine's own OCR queue is served before "default".
                services.AddHangfireServer(options =>
                {
                    // Toda instancia con jobs atiende su cola exclusiva (jamas atendida por
                    // otra) y la cola comun de respaldo.
                    options.Queues = new[] { OcrCola.NombreCola(Environment.MachineName), "default" };
                });
            }

            services.AddTransient<IEmailService, DummyEmailService>();

            // Swagger
            services.AddSwaggerGen();



            //Automapper
            services.AddAutoMapper(config =>
            {
                config.AddProfile<AutomapperPerfiles>();
            });



            // CFDIMaintenanceService is a singleton, so it must not capture scoped services such
            // as the DbContexts through its constructor; the other CFDI services are scoped or
            // transient.
            services.AddTransient<Brimezo.Server.Objects.CFDI.ICFDIService, Brimezo.Server.Objects.CFDI.CFDIService>();
            services.AddScoped<Brimezo.Server.Objects.CFDI.ICFDIPagoRelacionService, Brimezo.Server.Objects.CFDI.CFDIPagoRelacionService>();
            services.AddScoped<IAmbienteTimbradoCfdiService, AmbienteTimbradoCfdiService>();
            services.AddSingleton<Brimezo.Server.Objects.CFDI.ICFDIMaintenanceService, Brimezo.Server.Objects.CFDI.CFDIMaintenanceService>();
            services.AddHttpClient<Brimezo.Server.Objects.CFDI.ISatConsultaService, Brimezo.Server.Objects.CFDI.SatConsultaService>();
            services.Configure<MultifacturasOptions>(Configuration.GetSection("Multifacturas"));
            // Los avisos X-Contabilidad-Warning / X-Inventario-Warning llevan acentos: Kestrel los manda en UTF-8.
            services.Configure<Microsoft.AspNetCore.Server.Kestrel.Core.KestrelServerOptions>(o => o.ResponseHeaderEncodingSelector = _ => System.Text.Encoding.UTF8);
            // Each typed client gets an HttpClient from the factory, whose pooled handlers are
            // recycled; the client classes should not be held past their own lifetime.
            services.AddHttpClient<ITimbradoService, MultifacturasRestTimbradoService>();
            services.Configure<Brimezo.Server.Services.WhatsApp.WaapiOptions>(Configuration.GetSection("Waapi"));
            services.AddHttpClient<IWhatsAppSender, WaapiWhatsAppSender>();
            services.AddHttpClient<IWaapiMediaFetcher, WaapiMediaFetcher>();
            services.AddScoped<EmbarqueService>();
            // This dispatcher is registered on every instance, unlike the OCR coordinator and the
            // quotation follow-up job, which depend on RunJobs.
            services.AddHostedService<WhatsAppMediaDispatcher>();
            services.AddScoped<IWhatsAppMediaJobProcessor, WhatsAppMediaJobProcessor>();
            services.Configure<OllamaOptions>(Configuration.GetSection("Ollama"));
            services.AddHttpClient<IShippingLabelReader, OllamaShippingLabelReader>();
            services.AddHttpClient<IGuiaMadreReader, OllamaGuiaMadreReader>();
            services.AddScoped<IShippingLabelOcrJobProcessor, ShippingLabelOcrJobProcessor>();
            services.AddHttpClient<IDocumentIntakeClassifier, OllamaDocumentClassifier>();
            services.AddScoped<IDocumentIntakeJobProcessor, DocumentIntakeJobProcessor>();
            services.AddScoped<IAiImageAuditStore, MongoAiImageAuditStore>();
            services.AddScoped<IAiImageAudit, AiImageAudit>();
            services.AddScoped<IImageFileStore, MongoImageFileStore>();
            services.Configure<CustomerMessageClassifierOptions>(Configuration.GetSection("OllamaClasificacionMensajes"));
            services.AddHttpClient<ICustomerMessageClassifier, OllamaCustomerMessageClassifier>();
            services.AddScoped<ICustomerMessageClassificationJobProcessor, CustomerMessageClassificationJobProcessor>();
            // The router and sweeper are scoped. The sweeper is scheduled as a recurring Hangfire
            // job in Configure, so Hangfire resolves a fresh instance per run.
            services.AddScoped<IOcrQueueRouter, OcrQueueRouter>();
            services.AddScoped<OcrQueueSweeper>();
            // The OCR node coordinator runs only on job-running instances, matching the
            // machine-specific queue those instances serve.
            if (DeploymentPolicy.RunJobs(Configuration))
            {
                services.AddHostedService<OcrNodeCoordinator>();
            }
            // Registered transient so that each Hangfire activation or injection gets a new
            // FacturacionJob.
            services.AddTransient<FacturacionJob>();
            services.AddScoped<IAjustesdelSistema, AjustesdelSistema>();
            // Servicio de inventario: una fuente unica para calcular existencias y
            // registrar entradas, salidas, ajustes y traspasos (Kardex).
            services.AddScoped<IInventarioService, InventarioService>();
            // Folios con numeracion integra: asignacion atomica en el cierre.
            services.AddScoped<IFolioService, FolioService>();
            // Conciliacion: cruza movimientos del estado de cuenta contra CFDI y pagos.
            services.AddScoped<IConciliacionMatcher, ConciliacionMatcher>();
            // Polizas: diferido automatico + articulo 33 RMF (orden del comprobante).
            services.AddScoped<IPolizaOrdenService, PolizaOrdenService>();
            services.AddScoped<GastosService>();
            services.AddScoped<IOrdenReportService, OrdenReportService>();
            // Deployment control plane: immutable object store + asset declaration seeding.
            services.AddScoped<IInquilinoAssetStore, InquilinoAssetStore>();
            // Asset declarations are seeded only on instances allowed to initialize, the same flag
            // that gates migrations in Configure.
            if (DeploymentPolicy.Initialize(Configuration))
            {
                services.AddHostedService<InquilinoAssetSeeder>();
            }
            if (DeploymentPolicy.RunJobs(Configuration))
            {
                services.AddHostedService<SeguimientoCotizacionesJob>();
            }
            // The memory cache is per process, so cached entries are not shared between instances.
            services.AddMemoryCache();
            services.AddControllersWithViews();
            services.AddRazorPages();
            services.AddMvc()
                .AddNewtonsoftJson(options =>
                {
                    // Cyclic references, such as entity navigation loops, are skipped while
                    // serializing instead of throwing.
                    options.SerializerSettings.ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling.Ignore;
                });
        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(IApplicationBuilder app, IWebHostEnvironment env, ILoggerFactory loggerFactory, IRecurringJobManager recurringJobManager, IServiceProvider serviceProvider)
        {
            // Registered first so the client IP, host and scheme seen by rate limiting,
            // redirection and logging come from X-Forwarded-* headers. The default trusted list is
            // cleared, then only loopback (IPv4 and IPv6) and each ForwardedHeaders:KnownProxies
            // entry are trusted; headers from other senders are ignored. IPAddress.Parse throws on
            // a malformed entry, which stops startup.
            var forwardedHeaders = new ForwardedHeadersOptions
            {
                ForwardedHeaders = ForwardedHeaders.XForwardedFor
                    | ForwardedHeaders.XForwardedHost
                    | ForwardedHeaders.XForwardedProto
            };
            forwardedHeaders.KnownNetworks.Clear();
            forwardedHeaders.KnownProxies.Clear();
            forwardedHeaders.KnownProxies.Add(System.Net.IPAddress.Loopback);
            forwardedHeaders.KnownProxies.Add(System.Net.IPAddress.IPv6Loopback);
            foreach (var proxy in Configuration.GetSection("ForwardedHeaders:KnownProxies").Get<string[]>() ?? Array.Empty<string>())
            {
                forwardedHeaders.KnownProxies.Add(System.Net.IPAddress.Parse(proxy));
            }
            app.UseForwardedHeaders(forwardedHeaders);

            if (DeploymentPolicy.Initialize(Configuration))
            {
                // Both contexts are migrated before any seeding, and migration failures are not
                // caught, so they stop startup. Each seeder sits in its own try block, so a
                // failure is logged and the other seeder and startup still proceed.
                using var scope = serviceProvider.CreateScope();
                var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
                context.Database.Migrate();
                scope.ServiceProvider.GetRequiredService<AsistenciaCarpinteriaDB>().Database.Migrate();
                // El catalogo contable base es por empresa: el script global solo lo siembra
                // para la empresa por defecto, asi que aqui se completa en las demas (idempotente).
                try
                {
                    Brimezo.Server.Services.Contabilidad.CatalogoContableSeeder.Sembrar(
                        context,
                        loggerFactory.CreateLogger("CatalogoContableSeeder"));
                }
                catch (Exception ex)
                {
                    loggerFactory.CreateLogger("CatalogoContableSeeder").LogError(
                        ex, "No se pudo sembrar el catalogo contable por inquilino");
                }
                try
                {
                    TablasValoresSuaSeeder.Sembrar(context, loggerFactory.CreateLogger("TablasValoresSuaSeeder"));
                }
                catch (Exception ex)
                {
                    loggerFactory.CreateLogger("TablasValoresSuaSeeder").LogError(
                        ex, "No se pudieron sembrar las tablas de valores del SUA");
                }
            }

            // MongoDB opera fuera de EF: sus indices viven en MongoDbContext y se crean
            // al arrancar. Un fallo se registra sin tumbar el arranque.
            if (DeploymentPolicy.Initialize(Configuration))
            {
                try
                {
                    new MongoDbContext().EnsureIndexes();
                }
                catch (Exception ex)
                {
                    loggerFactory.CreateLogger("MongoDbStartup")
                        .LogError(ex, "No se pudieron crear los indices de MongoDB durante el arranque");
                }
            }

            // Configure the HTTP request pipeline.

            // Activar Swagger
            app.UseSwagger();
            // Swagger is mapped outside the environment check; the UI reads the document generated
            // at /swagger/v1/swagger.json.
            app.UseSwaggerUI(c => { c.SwaggerEndpoint("/swagger/v1/swagger.json", "My API V1"); });
   

            // Development gets the detailed exception page and WebAssembly debugging. Other
            // environments re-execute failures at /Error and send the HSTS header.
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
                app.UseWebAssemblyDebugging();
            }
            else
            {
                app.UseExceptionHandler("/Error");
                app.UseHsts();
            }

            // The Restaurante:Local flag, false when absent, is passed in to decide how HTTPS
            // redirection is applied for this instance.
            LocalRestaurantHealthEndpoints.UseRestaurantHttpsRedirection(
                app,
                Configuration.GetValue("Restaurante:Local", false));
            // The Blazor framework files and static files are served before routing, so those
            // requests skip authentication and the later middleware.
            app.UseBlazorFrameworkFiles();
            app.UseStaticFiles();

            // Activar Dashboard
            app.UseHangfireDashboard("/jobs");
            if (DeploymentPolicy.RunJobs(Configuration))
            {
                // Barrido de cola OCR: materializa los fallbacks diferidos de origen y repropaga
                // trabajo huerfano (mientras el worker no existe). Idempotente en un solo nodo.
                recurringJobManager.AddOrUpdate<OcrQueueSweeper>(
                    "ocr-cola-barrido",
                    sweeper => sweeper.SweepAsync(),
                    Cron.Minutely);
            }

            app.UseRouting();
            // Los limitadores de IP deben reconocer la ruta antes de ejecutarse.
            app.UseRateLimiter();

            // Registered before authentication, so whatever it measures includes authentication
            // and everything after it.
            app.UseMiddleware<RequestPerformanceMiddleware>();
            app.UseAuthentication();

            // Runs after UseAuthentication, so context.User already holds the token's claims. A
            // missing or unparsable InquilinoId leaves Guid.Empty, and the property is skipped, as
            // is a blank user id; disposing a null using is allowed. The properties exist only
            // while next runs, so every log written downstream in this request carries them.
            app.Use(async (context, next) =>
            {
                var userId = context.User?.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")?.Value;
                var inquilinoIdClaim = context.User?.FindFirst("InquilinoId")?.Value;

                // Ensure Guid is correctly parsed
                Guid.TryParse(inquilinoIdClaim, out Guid inquilinoId);

                // Add UserId and InquilinoId to Serilog LogContext
                using (string.IsNullOrWhiteSpace(userId) ? (IDisposable?)null : LogContext.PushProperty("UserId", userId)) // Add UserId to LogContext
                using (inquilinoId == Guid.Empty ? (IDisposable?)null : LogContext.PushProperty("InquilinoId", inquilinoId)) // Add InquilinoId to LogContext
                {
                    await next.Invoke();
                }
            });

            // Runs after the log properties are pushed and before authorization, so anything it
            // logs already carries the user and tenant.
            app.UseMiddleware<PortalAccessMiddleware>();
            app.UseAuthorization();

            app.UseEndpoints(endpoints =>
            {
                // Liveness check: answers "OK" without touching the database.
                endpoints.MapGet("/healthz", context => context.Response.WriteAsync("OK"));
                // Readiness check: connecting and listing pending migrations share one 10-second
                // budget. The endpoint returns 503 if the database is unreachable, if a migration
                // is pending, or on any exception including timeout. An instance without
                // Initialize therefore reports 503 until another instance applies pending
                // migrations. On success it sets the release header from Deployment:ReleaseId, or
                // "legacy", and writes "Ready".
                endpoints.MapGet("/readyz", async context =>
                {
                    try
                    {
                        var db = context.RequestServices.GetRequiredService<ApplicationDbContext>();
                        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                        var canConnect = await db.Database.CanConnectAsync(timeout.Token);
                        if (!canConnect || (await db.Database.GetPendingMigrationsAsync(timeout.Token)).Any())
                        {
                            context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
                            return;
                        }

                        context.Response.Headers["X-Brimezo-Release"] =
                            Configuration["Deployment:ReleaseId"] ?? "legacy";
                        await context.Response.WriteAsync("Ready");
                    }
                    catch
                    {
                        context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
                    }
                });
                endpoints.MapRazorPages();
                endpoints.MapControllers();
                // Of the four hubs, only /presenceHub accepts its token from the access_token
                // query value; the others need the Authorization header.
                endpoints.MapHub<ChatHub>("/ChatHub");
                endpoints.MapHub<FacturacionHub>("/facturacionHub");
                endpoints.MapHub<PresenceHub>("/presenceHub");
                endpoints.MapHub<PrintAgentHub>("/printAgentHub");
                // The fallback matches only when no other endpoint does, serving index.html so
                // client-side routes load the WebAssembly app.
                endpoints.MapFallbackToFile("index.html");
            });
        }
    }

}
