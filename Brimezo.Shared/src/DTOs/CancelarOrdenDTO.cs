/*
 * Identifies an order by Guid, with an optional free-text reason.
 */
using System;

namespace Brimezo.Shared.DTOs;

public class CancelarOrdenDTO
{
    public Guid OrdenId { get; set; }
    public string? MotivoCancelacion { get; set; }
}
