/*
 * Starts the local server. It pins the invariant culture, sets up logging and crash reporting,
 * registers services, and limits the SignalR hub and credentialed cross-origin calls to loopback
 * origins. Requests pass through CORS, the hub origin check, the exception handler, routing and
 * wwwroot files. Next comes a gate that answers 404 for per-document font paths whose connection
 * id is not live, and last come three static-file folders mounted on /fonts. Setup that needs the
 * built app, such as the hub context for the log sink, runs after Build, and Run blocks until
 * shutdown.
 */
using System.Reflection;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.FileProviders;
using Microsoft.AspNetCore.Diagnostics;
using Serilog;
using CaldaTra;
using CaldaTra.Server;

public class Program
{
    private static void Main(string[] args)
    {
        // Pin culture once up front so every parse/format in this process uses
        // '.' as the decimal separator regardless of the host locale.
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture   = System.Globalization.CultureInfo.InvariantCulture;
        System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = System.Globalization.CultureInfo.InvariantCulture;

        LoggingService.ConfigureLogging();

        var assembly = Assembly.GetExecutingAssembly();
        // FileVersion is read from the executable's version resource and can differ from the
        // assembly version BugSplat reports; it falls back to "unknown".
        var fileVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(assembly.Location).FileVersion ?? "unknown";
        Log.Information("CaldaTra server starting (version {Version})", fileVersion);

        // Only FontsDirectory is read from it below.
        var config = ConfigurationService.GetConfiguration();

        // BugSplat crash reporting — gated by a registry key
        BugSplatService.Initialize();

        // Post unhandled exceptions from anywhere in the process to BugSplat.
        // The process ends once this handler returns, so it waits for the post.
        System.AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // A thrown object that is not an Exception is not reported.
            if (e.ExceptionObject is Exception ex)
            {
                BugSplatService.PostAsync(ex, "Unhandled AppDomain exception").GetAwaiter().GetResult();
            }
        };
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += async (_, e) =>
        {
            // SetObserved comes before the await because an async handler returns to the raising
            // thread at its first await; the post then finishes in the background.
            e.SetObserved();
            await BugSplatService.PostAsync(e.Exception, "Unobserved Task exception");
        };

        var builder = WebApplication.CreateBuilder(args);
        // Routes host and framework logging into the Serilog logger configured above.
        builder.Host.UseSerilog();
        builder.Services.AddControllers();

        // Single-instance guard.
        builder.Services.AddHostedService<CaldaTra.Server.SingleInstanceService>();
        builder.Services.AddHostedService<CaldaTra.Server.PdfkitRegistrationService>();

        // Sweeps stale per-document embedded-font folders left behind when a
        // viewer is hard-closed.
        builder.Services.AddHostedService<CaldaTra.Server.EmbeddedFontSweeper>();

        builder.Services.AddSingleton<CaldaTra.Server.IDocumentService, CaldaTra.Server.XfaDocumentService>();
        // Resolved by EutctSoapController through its constructor.
        builder.Services.AddSingleton<IEutctSoapGateway, EutctSoapGateway>();

        // Per-document font root under LocalAppData.
        string embeddedFontsPath = System.IO.Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
            "CaldaTra", "fonts", "perdoc");
        // The same folder is built again below as perDocFontsDirectory for serving, and the two
        // paths must stay identical. The factory defers construction until the service is first
        // resolved.
        builder.Services.AddSingleton(sp => new EmbeddedFontStaticFileManager(embeddedFontsPath));

        builder.Services.AddCors(options =>
        {
            options.AddPolicy("CorsPolicy", builder =>
            {
                // ASP.NET Core refuses credentials together with AllowAnyOrigin, so an origin
                // predicate is used instead; it echoes back only loopback origins.
                builder.AllowAnyHeader()
                       .AllowAnyMethod()
                       .SetIsOriginAllowed(IsLocalOrigin)
                       .AllowCredentials();
            });
        });

        builder.Services.AddSignalR(o =>
        {
            // Increase the maximum message size to handle large payloads (e.g. font metadata).
            o.MaximumReceiveMessageSize = null; // Unlimited message size
            // Detailed errors send server exception messages to hub clients.
            o.EnableDetailedErrors = true;
        }).AddNewtonsoftJsonProtocol(options =>
        {
            // Hub payloads are serialized with Newtonsoft.Json, using the annotation converter.
            options.PayloadSerializerSettings.Converters.Add(
                new CaldaTra.AnnotationConverter());
        });

        // Resolve the local port the server listens on.
        int port = ServerPortResolver.Resolve(args);
        string serverUrl = $"http://localhost:{port}";
        // Binding to localhost keeps the listener on loopback, over plain HTTP.
        builder.WebHost.UseUrls(serverUrl);

        FontSubstitutionConfiguration.InitializeDefaultMappings();

        // May return null; the fonts.css folder below is then not mounted.
        string? fontsCssPath = FontsCssGenerator.GenerateFontsCssIfNeeded(
            config.FontsDirectory, serverUrl, null);

        var app = builder.Build();

        // CORS runs first so that preflight requests are answered before the later middleware.
        app.UseCors("CorsPolicy");
        // CORS leaves the hub's WebSocket handshake alone, so a page from another host is refused here.
        app.Use(async (ctx, next) =>
        {
            // Only requests that carry an Origin header are checked. An origin on a loopback host
            // passes and any other gets 403; several Origin values joined by commas fail to parse
            // and are also refused.
            if (ctx.Request.Path.StartsWithSegments("/xfa") && ctx.Request.Headers.Origin.Count > 0 && !IsLocalOrigin(ctx.Request.Headers.Origin))
            {
                ctx.Response.StatusCode = 403;
                return;
            }
            await next();
        });
        // Catch unhandled exceptions from HTTP/SignalR request handlers and
        // post them to BugSplat.
        app.UseExceptionHandler(errorApp =>
        {
            // Nothing is written, so the client gets the 500 status that the exception handler
            // sets.
            errorApp.Run(async context =>
            {
                var feature = context.Features.Get<IExceptionHandlerFeature>();
                if (feature?.Error is Exception ex)
                {
                    await BugSplatService.PostAsync(ex, "Unhandled HTTP exception");
                }
            });
        });
        app.UseRouting();
        // UseDefaultFiles must precede UseStaticFiles so that a request for a folder is rewritten
        // to its index file before files are served from wwwroot.
        app.UseDefaultFiles();
        app.UseStaticFiles();

        var fontsDirectory = config.FontsDirectory;
        var perDocFontsDirectory = System.IO.Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
            "CaldaTra", "fonts", "perdoc");

        var documentService = app.Services.GetRequiredService<CaldaTra.Server.IDocumentService>();
        app.Use(async (ctx, next) =>
        {
            var path = ctx.Request.Path.Value ?? "";
            if (path.StartsWith("/fonts/doc-", System.StringComparison.OrdinalIgnoreCase))
            {
                var rest = path.Substring("/fonts/doc-".Length);
                var slash = rest.IndexOf('/');
                // Example: /fonts/doc-abc/f.woff and /fonts/doc-abc both give the id abc, and the
                // prefix match ignores case.
                var cid = slash < 0 ? rest : rest.Substring(0, slash);
                var liveIds = documentService.LiveConnectionIds;
                // Fonts of a document whose connection is gone answer 404, even if the folder
                // still exists on disk.
                if (!liveIds.Contains(cid))
                {
                    ctx.Response.StatusCode = 404;
                    return;
                }
            }
            await next();
        });

        // PhysicalFileProvider needs its root folder to exist, so the folder is created first.
        System.IO.Directory.CreateDirectory(perDocFontsDirectory);
        // One provider, with explicit font and CSS types, serves all three font folders.
        var perDocContentTypeProvider = new FileExtensionContentTypeProvider();
        perDocContentTypeProvider.Mappings[".ttf"]  = "font/ttf";
        perDocContentTypeProvider.Mappings[".otf"]  = "font/otf";
        perDocContentTypeProvider.Mappings[".woff"] = "font/woff";
        perDocContentTypeProvider.Mappings[".woff2"] = "font/woff2";
        perDocContentTypeProvider.Mappings[".svg"]  = "font/svg";
        perDocContentTypeProvider.Mappings[".css"]  = "text/css";
        // The three /fonts mounts run in order, and each passes a request on when its folder lacks
        // the file. Per-document files therefore shadow fonts.css and configured fonts of the same
        // name.
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(perDocFontsDirectory),
            RequestPath = "/fonts",
            ContentTypeProvider = perDocContentTypeProvider,
            OnPrepareResponse = ctx =>
            {
                // Any origin may fetch these files, and no-cache makes clients revalidate instead
                // of reusing an old copy.
                ctx.Context.Response.Headers.Append("Access-Control-Allow-Origin", "*");
                ctx.Context.Response.Headers.Append("Cache-Control", "no-cache");
            },
        });
        Log.Information("Serving per-document fonts from: {PerDocPath}", perDocFontsDirectory);

        // Serve fonts.css from AppData (written by FontsCssGenerator)
        if (!string.IsNullOrEmpty(fontsCssPath) && System.IO.File.Exists(fontsCssPath))
        {
            var fontsCssDir = System.IO.Path.GetDirectoryName(fontsCssPath)!;
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new PhysicalFileProvider(fontsCssDir),
                RequestPath = "/fonts",
                ContentTypeProvider = perDocContentTypeProvider,
                OnPrepareResponse = ctx =>
                {
                    ctx.Context.Response.Headers.Append("Access-Control-Allow-Origin", "*");
                },
            });
            Log.Information("Serving fonts.css from AppData at {FontsCssDirectory}", fontsCssDir);
        }

        // A missing folder is only logged, because PhysicalFileProvider would throw on it.
        if (System.IO.Directory.Exists(fontsDirectory))
        {
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new PhysicalFileProvider(fontsDirectory),
                RequestPath = "/fonts",
                ContentTypeProvider = perDocContentTypeProvider,
            });
            Log.Information("Fonts directory configured at: {FontsPath}", fontsDirectory);
        }
        else
        {
            Log.Warning("Fonts directory not found at: {FontsPath}", fontsDirectory);
        }

        // The path matches the origin guard above.
        app.MapHub<XfaHub>("/xfa");
        var hubContext = app.Services.GetRequiredService<IHubContext<XfaHub>>();
        // Needs the built app's services, so it comes after Build; log events from then on are
        // also sent to hub clients.
        LoggingService.AddSignalRLogSink(hubContext);
        Log.Information("Server configured to broadcast logs to clients");
        app.MapControllers();

        // Any request that no other endpoint handles gets index.html.
        app.MapFallbackToFile("/index.html");
        // Blocks until the host shuts down.
        app.Run();
    }

    // Only pages served from this machine may call the hub and the endpoints with credentials.
    private static bool IsLocalOrigin(string? origin) =>
        System.Uri.TryCreate(origin, System.UriKind.Absolute, out var uri) && uri.IsLoopback;
}
