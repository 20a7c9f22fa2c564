/*
 * BravoTro pairing tables: pending pairing codes, approved devices and the restaurant server
 * certificates registered per company.
 */
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Models.BravoTro;

namespace Brimezo.Server.Contexts;

public partial class ApplicationDbContext
{
    public DbSet<SolicitudVinculacionBravoTro> SolicitudesVinculacionBravoTro { get; set; }
    public DbSet<EquipoBravoTro> EquiposBravoTro { get; set; }
    public DbSet<CertificadoRestauranteBravoTro> CertificadosRestauranteBravoTro { get; set; }
}
