/*
 * Derives a read-only Ambiente label from Pruebas: PRUEBAS when true, PRODUCCION otherwise.
 */
namespace Brimezo.Shared.DTOs;

public class AmbienteTimbradoCfdiDTO
{
    public bool Pruebas { get; set; }

    public string Ambiente => Pruebas ? "PRUEBAS" : "PRODUCCION";
}
