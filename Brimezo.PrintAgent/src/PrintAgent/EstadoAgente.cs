/*
 * The states ServicioAgente moves through and the tray shows with its icon and texts.
 */
namespace Brimezo.PrintAgent;

/// <summary>En qué anda el agente: sin vínculo, conectando, en línea, sin conexión o imprimiendo.</summary>
enum EstadoAgente
{
    SinVincular,
    Conectando,
    EnLinea,
    Desconectado,
    Imprimiendo
}
