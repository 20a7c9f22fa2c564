/*
 * Pairs a string user id with a Guid InquilinoId as a request payload.
 */
using System;

namespace Brimezo.Shared.DTOs;

public class ActualizarEmpresaUsuarioDTO
{
    public string UserId { get; set; }
    public Guid InquilinoId { get; set; }
}
