/*
 * Turns a message type, a MIME type and a file name into display labels, readable type names and
 * icon class names for attachments. Every method that reads a MIME type first passes it through
 * NormalizarMime, so parameters and letter case never affect the match. Describir writes labels
 * that begin with one of the Marcadores symbols, and EsMarcador recognises stored text by those
 * same symbols, so the two must change together.
 */
using System;
using System.Linq;

namespace Brimezo.Shared.Helpers;

/// <summary>
/// Reglas compartidas para describir adjuntos de WhatsApp
/// (imagen, PDF, etc.) en la UI y en las notificaciones.
/// </summary>
public static class WhatsAppAdjunto
{
    /// <summary>
    /// Every leading symbol Describir can emit; a new label added in Describir without its symbol
    /// here would not be recognised by EsMarcador.
    /// </summary>
    private static readonly string[] Marcadores = { "📷", "📄", "📎", "🎬", "🎤", "🎵", "👤", "🏷️" };

    /// <summary>
    /// Construye la etiqueta legible que reemplaza el contenido del sistema
    /// (URL interna / base64) en la interfaz.
    /// </summary>
    public static string Describir(string? tipoMensaje, string? mimeType, string? nombreArchivo)
    {
        var mime = NormalizarMime(mimeType) ?? "";
        var tipo = (tipoMensaje ?? "").Trim().ToLowerInvariant();

        // Checks run in order and the first match wins: a sticker gets its own label even when its
        // MIME type is image/..., and ptt is tested before audio/... so a voice note never falls
        // to the generic audio label.
        if (tipo == "sticker")
            return "🏷️ Sticker";

        if (mime.StartsWith("image/") || tipo == "image")
            return "📷 Foto";

        if (mime.StartsWith("video/") || tipo == "video")
            return "🎬 Video";

        if (tipo == "ptt")
            return "🎤 Nota de voz";

        if (mime.StartsWith("audio/") || tipo == "audio")
            return "🎵 Audio";

        if (mime == "text/vcard" || mime == "text/x-vcard" || tipo == "vcard" || tipo == "contact_card")
            return "👤 Contacto";

        // A PDF shows its file name when one is given; any other unmatched type with a name falls
        // to the paperclip label carrying that name, and with no name to the generic one.
        if (mime == "application/pdf")
            return string.IsNullOrWhiteSpace(nombreArchivo) ? "📄 PDF" : "📄 " + nombreArchivo;

        if (!string.IsNullOrWhiteSpace(nombreArchivo))
            return "📎 " + nombreArchivo;

        return "📎 Archivo";
    }

    /// <summary>
    /// Indica si el texto guardado es la etiqueta generada por <see cref="Describir"/>
    /// (y por lo tanto NO es el texto real que escribió el cliente).
    /// </summary>
    public static bool EsMarcador(string? contenido)
    {
        if (string.IsNullOrWhiteSpace(contenido))
            return false;

        // Leading spaces are skipped and the comparison is ordinal, so the match is by exact
        // prefix only: any stored text starting with one of these symbols counts as a generated
        // label.
        var texto = contenido.TrimStart();
        return Marcadores.Any(m => texto.StartsWith(m, StringComparison.Ordinal));
    }

    /// <summary>
    /// Quita los parámetros (charset, boundary, etc.) de un MIME type.
    /// </summary>
    public static string? NormalizarMime(string? mime)
    {
        if (string.IsNullOrWhiteSpace(mime))
            return null;

        // Keeps only the text before the first semicolon, trimmed and lowercased:
        // "Application/PDF; name=a.pdf" becomes "application/pdf". Input with only parameters,
        // such as ";charset=x", gives an empty string rather than null, which the callers'
        // IsNullOrEmpty checks catch.
        return mime.Split(';')[0].Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Nombre legible del tipo de archivo (para la tarjeta del adjunto).
    /// </summary>
    public static string TipoLegible(string? mimeType)
    {
        var mime = NormalizarMime(mimeType);
        if (string.IsNullOrEmpty(mime))
            return "Archivo";

        // Arm order matters because the substring tests overlap: the OpenXML spreadsheet MIME type
        // contains both "spreadsheet" and "document", and the earlier arm names it Hoja de
        // cálculo.
        return mime switch
        {
            "application/pdf" => "PDF",
            var m when m.StartsWith("image/") => "Imagen",
            var m when m.StartsWith("video/") => "Video",
            var m when m.StartsWith("audio/") => "Audio",
            "text/vcard" or "text/x-vcard" => "Contacto",
            var m when m.Contains("spreadsheet") || m.Contains("excel") => "Hoja de cálculo",
            var m when m.Contains("word") || m.Contains("document") => "Documento",
            _ => "Archivo"
        };
    }

    /// <summary>
    /// Icono Font Awesome (sin el prefijo "fa fa-") según el tipo de archivo.
    /// </summary>
    public static string IconoDe(string? mimeType)
    {
        var mime = NormalizarMime(mimeType);
        if (string.IsNullOrEmpty(mime))
            return "fa-file";

        // Follows TipoLegible's arms and adds a zip/compressed arm, so an archive gets its own
        // icon while TipoLegible still calls it Archivo.
        return mime switch
        {
            "application/pdf" => "fa-file-pdf",
            var m when m.StartsWith("image/") => "fa-file-image",
            var m when m.StartsWith("video/") => "fa-file-video",
            var m when m.StartsWith("audio/") => "fa-file-audio",
            "text/vcard" or "text/x-vcard" => "fa-address-card",
            var m when m.Contains("spreadsheet") || m.Contains("excel") => "fa-file-excel",
            var m when m.Contains("word") || m.Contains("document") => "fa-file-word",
            var m when m.Contains("zip") || m.Contains("compressed") => "fa-file-archive",
            _ => "fa-file"
        };
    }
}
