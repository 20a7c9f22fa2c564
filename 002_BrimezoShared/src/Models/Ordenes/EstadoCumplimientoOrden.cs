/*
 * Sales order fulfilment stage: reservation, picking, packing, shipping, delivery. NoIniciada is
 * 0, and ParcialmenteEnviada sits last at 11, after Cancelada, so numeric order isn't process
 * order.
 */
namespace Brimezo.Shared.Models.Ordenes;

public enum EstadoCumplimientoOrden
{
    NoIniciada,
    PendienteReserva,
    Reservada,
    EnSurtido,
    Surtida,
    Empacada,
    Enviada,
    Entregada,
    Incidencia,
    NoRequiereEnvio,
    Cancelada,
    /// <summary>Entrega parcial contractual (ej. se entregó 1 de 3 computadoras; se crearía un nuevo documento de "1 computadora" y quedaría pendiente la entrega del resto).</summary>
    ParcialmenteEnviada,
    Cerrada = NoRequiereEnvio,
    Pendiente = NoIniciada,
    Borrador = NoIniciada,
    Nueva = NoIniciada,
    PorAtender = NoIniciada,
    ConFaltantes = PendienteReserva,
    Aceptada = PendienteReserva,
    Autorizada = PendienteReserva,
    VigenciaProrrogada = Reservada,
    LiberadaSurtido = Reservada,
    SurtidaParcial = ParcialmenteEnviada,
    Empaque = Empacada,
    EnPreparacionEnvio = Empacada,
    Embarcada = Enviada,
    EnTransito = Enviada,
    EnvioParcial = ParcialmenteEnviada,
    Embarque_Parcial = ParcialmenteEnviada,
    EntregadaParcial = Enviada,
    EntregadaTotal = Entregada,
    EntregadaAlCliente = Entregada,
    SinEnvio = NoRequiereEnvio,
    Cotizada = NoIniciada
}
