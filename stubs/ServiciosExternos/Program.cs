/*
 * Stands in for the outside HTTP services the server calls, on one loopback address (default
 * http://127.0.0.1:5099, or --urls): Multifacturas under /multifacturas/api/, the SAT CFDI status
 * service under /sat/, WAAPI under /waapi/api/v1, Mercado Libre under /mercadolibre/, Mailgun under
 * /mailgun/v3 and Ollama under /ollama. Everything it holds lives in memory for the life of the
 * process.
 */
using ServiciosExternos;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrWhiteSpace(builder.Configuration["urls"]))
    builder.WebHost.UseUrls("http://127.0.0.1:5099");
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);

builder.Services.AddSingleton<Timbres>();
builder.Services.AddSingleton<CertificadoSat>();
builder.Services.AddSingleton<Waapi>();
builder.Services.AddSingleton<MercadoLibre>();
builder.Services.AddSingleton<Mailgun>();
builder.Services.AddHttpClient();

var app = builder.Build();

Multifacturas.Mapear(app);
ConsultaCfdiSat.Mapear(app);
Waapi.Mapear(app);
MercadoLibre.Mapear(app);
Mailgun.Mapear(app);
Ollama.Mapear(app);

app.Run();
