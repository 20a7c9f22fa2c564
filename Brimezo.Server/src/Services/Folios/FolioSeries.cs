/*
 * Series names for folio counters. Pass these to IFolioService.SiguienteAsync so the string
 * matches the stored series.
 */
namespace Brimezo.Server.Services.Folios;

public static class FolioSeries
{
    public const string TransaccionArticulos = "TransaccionArticulos";
    public const string ReciboImportacion = "ReciboImportacion";
    public const string OrdenTrabajo = "OrdenTrabajo";
    public const string Tarea = "Tarea";
    public const string Actividad = "Actividad";
}
