/*
 * Holds only a Guid key, CuentasId, with no other data.
 */
using System;

namespace Brimezo.Shared.Models.CuentasparaBancos
{
    public class Cuentas
    {
        public Guid CuentasId { get; set; }
    }
}
