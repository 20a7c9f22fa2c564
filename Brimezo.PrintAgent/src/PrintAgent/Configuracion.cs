/*
 * Holds the agent's persisted settings in config.json under the user's local application data
 * folder. The pairing token and the pinned certificate trust are encrypted with DPAPI for the
 * current user. Cargar and Guardar round-trip the public properties through System.Text.Json.
 * Token and Confianza are computed views over the protected Base64 fields and are kept out of the
 * file. NormalizarServidor reduces user input to a bare scheme-and-authority origin.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using BravoTro.Core;

namespace Brimezo.PrintAgent;

internal sealed class Configuracion
{
    public const string ServidorPredeterminado = "https://app.brimezo.example";

    /// <summary>
    /// Extra entropy is mixed into every Protect and Unprotect call; changing it makes a stored
    /// token and trust undecryptable.
    /// </summary>
    private static readonly byte[] Entropia = Encoding.UTF8.GetBytes("Brimezo.PrintAgent.v1");

    public static string Carpeta { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Brimezo", "PrintAgent");

    private static string Archivo => Path.Combine(Carpeta, "config.json");

    public string Servidor { get; set; } = ServidorPredeterminado;

    public Guid? AgenteId { get; set; }

    public string TokenProtegido { get; set; }

    public string NombreAgente { get; set; }

    public string Empresa { get; set; }

    public Guid? InquilinoId { get; set; }

    public Guid? InquilinoEsperado { get; set; }

    public string ConfianzaProtegida { get; set; }

    /// <summary>
    /// Unlike Token, this getter throws on unreadable data such as bad Base64, failed decryption,
    /// invalid JSON or a JSON null, and Program.Main handles that.
    /// </summary>
    [JsonIgnore] public ConfianzaServidor Confianza
    {
        get => ConfianzaProtegida is null ? null
            : JsonSerializer.Deserialize<ConfianzaServidor>(
                ProtectedData.Unprotect(Convert.FromBase64String(ConfianzaProtegida),
                    Entropia, DataProtectionScope.CurrentUser))
              ?? throw new InvalidDataException("La confianza HTTPS guardada no es válida.");
        set => ConfianzaProtegida = value is null ? null : Convert.ToBase64String(ProtectedData.Protect(
            JsonSerializer.SerializeToUtf8Bytes(value), Entropia, DataProtectionScope.CurrentUser));
    }

    public bool PrimeraEjecucionHecha { get; set; }

    /// <summary>
    /// Checks only that both fields are present; it does not decrypt the token.
    /// </summary>
    [JsonIgnore] public bool Vinculado => AgenteId.HasValue && !string.IsNullOrEmpty(TokenProtegido);

    [JsonIgnore]
    public string Token
    {
        get
        {
            // Failed decryption is logged and treated as no token instead of being thrown, which
            // leaves the agent needing to pair again.
            if (string.IsNullOrEmpty(TokenProtegido)) return null;
            try
            {
                var bytes = ProtectedData.Unprotect(
                    Convert.FromBase64String(TokenProtegido), Entropia, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(bytes);
            }
            catch (Exception ex) when (ex is CryptographicException or FormatException)
            {
                Registro.Error("No se pudo descifrar el token guardado; hay que vincular de nuevo.", ex);
                return null;
            }
        }
        set => TokenProtegido = value is null ? null
            : Convert.ToBase64String(ProtectedData.Protect(
                Encoding.UTF8.GetBytes(value), Entropia, DataProtectionScope.CurrentUser));
    }

    /// <summary>
    /// The server, expected tenant, trust and first-run flag are kept, so the agent can pair again
    /// against the same server.
    /// </summary>
    public void Desvincular()
    {
        AgenteId = null;
        TokenProtegido = null;
        NombreAgente = null;
        Empresa = null;
        InquilinoId = null;
    }

    /// <summary>
    /// A missing file, a JSON null or an unreadable file all yield default settings, and a read
    /// failure is logged.
    /// </summary>
    public static Configuracion Cargar()
    {
        try
        {
            if (File.Exists(Archivo))
                return JsonSerializer.Deserialize<Configuracion>(File.ReadAllText(Archivo)) ?? new();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            Registro.Error("config.json ilegible; se usa configuración nueva.", ex);
        }
        return new();
    }

    public void Guardar()
    {
        Directory.CreateDirectory(Carpeta);
        // Writing to a temporary file and then moving it over config.json means an interrupted
        // write leaves the previous file intact.
        var tmp = Archivo + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this,
            new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tmp, Archivo, overwrite: true);
    }

    public static string NormalizarServidor(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        url = url.Trim();
        if (!url.Contains("://")) url = "https://" + url;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return null;
        if (uri.UserInfo != "" || uri.Query != "" || uri.Fragment != "" || uri.AbsolutePath != "/") return null;
        if (uri.Scheme != Uri.UriSchemeHttps && !(uri.IsLoopback && uri.Scheme == Uri.UriSchemeHttp)) return null;
        return uri.GetLeftPart(UriPartial.Authority);
    }
}
