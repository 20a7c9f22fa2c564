/*
 * Three enums without explicit values, so declaration order fixes their numbers. TamañoImagen
 * member names are lowercase.
 */
namespace Brimezo.Shared.Models;

public enum FormasDePago
{
    Terminal,
    Efectivo,
    Cheque,
    Conekta,
    Paypal,
    CreditoPropio,
    Transferencia
}

public enum Sexo
{
    Masculino,
    Femenino,
    Indefinido
}

public enum TamañoImagen
{
    thumb,
    x320,
    x640,
    x800,
    original
}
