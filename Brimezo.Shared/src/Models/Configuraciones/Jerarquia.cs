/*
 * Level a Concepto belongs to: the top parent entries, the tenant's own, the lower ones the console
 * lets a user set, the on/off settings, and the global ones shared by every client.
 */
namespace Brimezo.Shared.Models.Configuraciones;

public enum Jerarquia
{
    Padre,
    Inquilino,
    Menor,
    Ajuste_Booleano,
    Global
}
