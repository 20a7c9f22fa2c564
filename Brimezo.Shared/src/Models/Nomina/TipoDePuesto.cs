/*
 * Job position. Only CommunityManager has a Display name, and Técnico and Diseñador keep accented
 * identifiers.
 */
using System.ComponentModel.DataAnnotations;

namespace Brimezo.Shared.Models.Nomina;

public enum TipoDePuesto
{
    Gerente,
    Auxiliar,
    Recepcionista,
    Mesero,
    Técnico,
    Mucama,
    Contador,
    Cajero,
    Programador,
    Diseñador,
    Operador,
    Chofer,
    [Display(Name = "Community Manager")]
    CommunityManager,
    Vendedor
}
