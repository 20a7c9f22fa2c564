/*
 * Rows behind the BravoTro pairing (api/bravotro): the pending request a desktop device opens with
 * a short code, the device an administrator approved from it, and the restaurant server
 * certificate a company registered for its restaurant address. Secrets are kept only as SHA-256
 * hashes; the raw device secret waits on the request until the device claims it once. All times
 * are UTC.
 */
using System.ComponentModel.DataAnnotations;
using BravoTro.Core;
using Microsoft.EntityFrameworkCore;

namespace Brimezo.Server.Models.BravoTro;

/// <summary>Código de vinculación que el equipo muestra mientras espera la aprobación.</summary>
[Index(nameof(Codigo), IsUnique = true)]
[Index(nameof(ExpiraUtc))]
public class SolicitudVinculacionBravoTro
{
    public Guid Id { get; set; }
    [Required, MaxLength(8), Unicode(false)] public string Codigo { get; set; }
    [Required, MaxLength(64), Unicode(false)] public string ClaveSondeoHash { get; set; }
    [MaxLength(100)] public string Equipo { get; set; }
    [MaxLength(40)] public string Version { get; set; }
    public DateTime CreadaUtc { get; set; }
    public DateTime ExpiraUtc { get; set; }
    /// <summary>Se llena al aprobar; junto con SecretoPorEntregar marca la solicitud como lista.</summary>
    public Guid? EquipoId { get; set; }
    [MaxLength(64), Unicode(false)] public string SecretoPorEntregar { get; set; }
}

/// <summary>Equipo BravoTro autorizado para una empresa.</summary>
[Index(nameof(InquilinoId))]
public class EquipoBravoTro
{
    public Guid Id { get; set; }
    public Guid InquilinoId { get; set; }
    [Required, MaxLength(100)] public string Nombre { get; set; }
    [MaxLength(120)] public string Sucursal { get; set; }
    [MaxLength(40)] public string Version { get; set; }
    public DeviceRole Rol { get; set; }
    public bool ManejaImpresion { get; set; }
    [MaxLength(2048)] public string RestauranteUrl { get; set; }
    [Required, MaxLength(64), Unicode(false)] public string SecretoHash { get; set; }
    [MaxLength(450)] public string CreadoPor { get; set; }
    public DateTime CreadoUtc { get; set; }
    public DateTime? RevocadoUtc { get; set; }
    public bool Reclamado { get; set; }
}

/// <summary>Certificado HTTPS del servidor de restaurante de una empresa, por origen.</summary>
[PrimaryKey(nameof(InquilinoId), nameof(Origen))]
public class CertificadoRestauranteBravoTro
{
    public Guid InquilinoId { get; set; }
    [MaxLength(300)] public string Origen { get; set; }
    [Required, MaxLength(64), Unicode(false)] public string Sha256 { get; set; }
    public DateTime ExpiraUtc { get; set; }
    public Guid EquipoId { get; set; }
    public DateTime RegistradoUtc { get; set; }
}
