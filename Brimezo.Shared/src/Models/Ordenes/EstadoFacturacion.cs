/*
 * Invoicing state of an order, from created to error or success.
 */
namespace Brimezo.Shared.Models.Ordenes;

public enum EstadoFacturacion
{
    Creada,               
    EnEspera,             
    Facturando,           
    ErrorFacturacion,     
    Exitoso              
}
