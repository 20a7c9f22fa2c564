/*
 * Exposes the admin endpoints that reconcile imported bank movements and maintain automatic
 * classification rules, always scoped to the company resolved by ObtenerUsuarioEInquilinoAsync.
 * Each action first resolves the user and company, then loads only records of that company and
 * changes tracked entities before a single SaveChangesAsync, so a rejected request writes nothing.
 * Conciliar links a deposit to a customer payment and can confirm that payment, stamping it with
 * MarcadorConciliacion. Reabrir compares against that stamp to undo only what reconciliation did,
 * and it deletes reconciliation-generated pólizas. EliminarImportacion refuses while any movement
 * is still reconciled or carries a póliza, so movements must be reopened first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Shared.Models;
using Brimezo.Shared.Models.CuentasparaBancos;
using Brimezo.Shared.Models.Conciliacion;
using Brimezo.Shared.Models.Ordenes;
using Brimezo.Shared.DTOs;

namespace Brimezo.Server.Controllers.Conciliacion
{
    public partial class ConciliacionBancariaController : ControllerBase
    {
        [HttpPost("conciliar")]
        public async Task<ActionResult> Conciliar(ConciliarMovimientoDTO dto)
        {
            // Every action starts this way, and a non-null error ends the request before any data
            // is read.
            var (user, inquilinoId, error) = await ObtenerUsuarioEInquilinoAsync();
            if (error != null)
            {
                return BadRequest(error);
            }

            // The company filter is part of the lookup, so another company's movement reads as not
            // found rather than forbidden.
            var mov = await context.MovimientosBancarios
                .FirstOrDefaultAsync(x => x.MovimientoBancarioId == dto.MovimientoBancarioId && x.InquilinoId == inquilinoId);

            if (mov == null)
            {
                return NotFound("No se encontró el movimiento bancario");
            }

            if (mov.Estado == EstadoMovimientoBancario.Conciliado)
            {
                return BadRequest("El movimiento ya está conciliado");
            }

            // Only movements with a Deposito value can be matched, because the amount check below
            // compares against it.
            if (mov.Deposito == null)
            {
                return BadRequest("Solo los depósitos se concilian contra pagos de clientes");
            }

            // The payment lookup has no company filter of its own; ownership is checked through
            // the loaded Cliente just below.
            var pago = await context.Pagos
                .Include(x => x.DetalledePagos)
                .Include(x => x.Cliente)
                .FirstOrDefaultAsync(x => x.PagoId == dto.PagoId);

            if (pago?.Cliente == null || pago.Cliente.InquilinoId != inquilinoId)
            {
                return BadRequest("El pago no existe o no pertenece a la empresa actual");
            }

            // The payment amount is the sum of its detail lines, and a payment without details
            // counts as 0. The tolerance is one cent: lines of 600.00 and 400.00 match a deposit
            // of 1000.01 (difference 0.01) but not one of 1000.02.
            var importePago = pago.DetalledePagos?.Sum(x => x.ImportePagado) ?? 0m;
            if (Math.Abs(importePago - mov.Deposito.Value) > 0.01m)
            {
                return BadRequest($"El monto del pago ({importePago:N2}) no coincide con el depósito ({mov.Deposito.Value:N2})");
            }

            // Any other movement already holding this PagoId blocks the match, so one payment
            // backs at most one movement. The current movement is excluded so that it does not
            // block itself.
            var yaConciliado = await context.MovimientosBancarios
                .AnyAsync(x => x.PagoId == dto.PagoId && x.MovimientoBancarioId != mov.MovimientoBancarioId);

            if (yaConciliado)
            {
                return BadRequest("Ese pago ya está conciliado con otro movimiento bancario");
            }

            mov.Estado = EstadoMovimientoBancario.Conciliado;
            mov.PagoId = pago.PagoId;
            mov.FechaConciliacion = DateTime.Now;
            mov.ConciliadoPorUserId = user.Id;
            // Clears any reason left over from an earlier ignore, since the movement is now
            // reconciled.
            mov.MotivoIgnorado = null;

            // An already confirmed payment keeps its original confirmation data. Only a
            // confirmation made here gets the marker that Reabrir later looks for.
            if (!pago.PagoConfirmado)
            {
                pago.PagoConfirmado = true;
                pago.Confirmacion = MarcadorConciliacion(mov);
                // Quien_Confirma is a Guid, so it is set only when the Identity user id parses as
                // one; otherwise it keeps its existing value.
                if (Guid.TryParse(user.Id, out var userGuid)) pago.Quien_Confirma = userGuid;
            }

            // Learning stores the movement's counterparty account against the paying customer, at
            // most once per company and account, so the first customer linked wins and later
            // matches never overwrite it.
            if (dto.AprenderContraparte && !string.IsNullOrWhiteSpace(mov.CuentaContraparte))
            {
                var yaExiste = await context.CuentasContraparteCliente
                    .AnyAsync(x => x.InquilinoId == inquilinoId && x.CuentaContraparte == mov.CuentaContraparte);

                if (!yaExiste)
                {
                    context.CuentasContraparteCliente.Add(new CuentaContraparteCliente
                    {
                        CuentaContraparteClienteId = Guid.NewGuid(),
                        InquilinoId = inquilinoId,
                        CuentaContraparte = mov.CuentaContraparte,
                        ClienteId = pago.ClienteId,
                        FechaCreacion = DateTime.Now,
                    });
                }
            }

            // One save persists the movement, the payment confirmation and the learned
            // counterparty together.
            await context.SaveChangesAsync();
            return NoContent();
        }

        [HttpPost("ignorar")]
        public async Task<ActionResult> Ignorar(IgnorarMovimientoDTO dto)
        {
            var (user, inquilinoId, error) = await ObtenerUsuarioEInquilinoAsync();
            if (error != null)
            {
                return BadRequest(error);
            }

            var mov = await context.MovimientosBancarios
                .FirstOrDefaultAsync(x => x.MovimientoBancarioId == dto.MovimientoBancarioId && x.InquilinoId == inquilinoId);

            if (mov == null)
            {
                return NotFound("No se encontró el movimiento bancario");
            }

            // A reconciled movement has to go through Reabrir first, so its payment link and
            // confirmation are undone before it is marked ignored.
            if (mov.Estado == EstadoMovimientoBancario.Conciliado)
            {
                return BadRequest("El movimiento ya está conciliado; primero reábrelo");
            }

            mov.Estado = EstadoMovimientoBancario.Ignorado;
            // A blank or missing reason is stored as "Sin motivo", so an ignored movement always
            // has a reason.
            mov.MotivoIgnorado = string.IsNullOrWhiteSpace(dto.Motivo) ? "Sin motivo" : dto.Motivo.Trim();
            mov.FechaConciliacion = DateTime.Now;
            mov.ConciliadoPorUserId = user.Id;

            await context.SaveChangesAsync();
            return NoContent();
        }

        [HttpPost("reabrir/{movimientoId:guid}")]
        public async Task<ActionResult> Reabrir(Guid movimientoId)
        {
            var (user, inquilinoId, error) = await ObtenerUsuarioEInquilinoAsync();
            if (error != null)
            {
                return BadRequest(error);
            }

            var mov = await context.MovimientosBancarios
                .FirstOrDefaultAsync(x => x.MovimientoBancarioId == movimientoId && x.InquilinoId == inquilinoId);

            if (mov == null)
            {
                return NotFound("No se encontró el movimiento bancario");
            }

            // The payment is unconfirmed only when its Confirmacion still equals this movement's
            // marker; confirmations made by any other means stay untouched.
            if (mov.PagoId != null)
            {
                var pago = await context.Pagos.FirstOrDefaultAsync(x => x.PagoId == mov.PagoId.Value);
                if (pago != null && pago.Confirmacion == MarcadorConciliacion(mov))
                {
                    pago.PagoConfirmado = false;
                    pago.Confirmacion = null;
                    pago.Quien_Confirma = Guid.Empty;
                }
            }

            // The póliza link is cleared in every case, but the póliza itself is deleted only when
            // it has InteresPago origin or its concept begins with PrefijoPolizaConciliacion.
            // Other pólizas remain and are just unlinked.
            if (mov.PolizaContableId != null)
            {
                var poliza = await context.PolizaContable
                    .Include(x => x.Movimientos)
                    .FirstOrDefaultAsync(x => x.PolizaContableId == mov.PolizaContableId.Value);

                mov.PolizaContableId = null;

                if (poliza != null &&
                    (poliza.Origen == OrigenPoliza.InteresPago ||
                     (poliza.Concepto ?? string.Empty).StartsWith(PrefijoPolizaConciliacion)))
                {
                    // The póliza's movement rows are fetched by id as tracked entities and removed
                    // together with the póliza.
                    var movimientoIds = poliza.Movimientos.Select(x => x.MovimientoPolizaId).ToList();
                    var movimientos = await context.MovimientoPoliza
                        .Where(x => movimientoIds.Contains(x.MovimientoPolizaId))
                        .ToListAsync();

                    context.PolizaContable.Remove(poliza);
                    context.MovimientoPoliza.RemoveRange(movimientos);
                }
            }

            // Resets every reconciliation field, which returns any state, including Ignorado, to
            // Pendiente.
            mov.Estado = EstadoMovimientoBancario.Pendiente;
            mov.PagoId = null;
            mov.CuentaContableId = null;
            mov.MotivoIgnorado = null;
            mov.FechaConciliacion = null;
            mov.ConciliadoPorUserId = null;

            await context.SaveChangesAsync();
            return NoContent();
        }

        [HttpDelete("importacion/{importacionId:guid}")]
        public async Task<ActionResult> EliminarImportacion(Guid importacionId)
        {
            var (user, inquilinoId, error) = await ObtenerUsuarioEInquilinoAsync();
            if (error != null)
            {
                return BadRequest(error);
            }

            var importacion = await context.ImportacionesEstadoCuenta
                .Include(x => x.Movimientos)
                .FirstOrDefaultAsync(x => x.ImportacionEstadoCuentaId == importacionId && x.InquilinoId == inquilinoId);

            if (importacion == null)
            {
                return NotFound("No se encontró la importación");
            }

            // Ignored and pending movements do not block deletion; only reconciled ones or ones
            // with a póliza do.
            if (importacion.Movimientos.Any(x => x.Estado == EstadoMovimientoBancario.Conciliado || x.PolizaContableId != null))
            {
                return BadRequest("La importación tiene movimientos conciliados o con póliza generada; reábrelos antes de eliminarla");
            }

            context.ImportacionesEstadoCuenta.Remove(importacion);
            await context.SaveChangesAsync();
            return NoContent();
        }

        [HttpGet("reglas")]
        public async Task<ActionResult<List<ReglaClasificacionDTO>>> GetReglas()
        {
            var (_, inquilinoId, error) = await ObtenerUsuarioEInquilinoAsync();
            if (error != null)
            {
                return BadRequest(error);
            }

            // The list is ordered by Prioridad, and rules with equal priority keep their creation
            // order.
            var reglas = await context.ReglasClasificacionBancaria
                .AsNoTracking()
                .Include(x => x.CuentaContable)
                .Where(x => x.InquilinoId == inquilinoId)
                .OrderBy(x => x.Prioridad)
                .ThenBy(x => x.FechaCreacion)
                .ToListAsync();

            // The account label joins the account number and name, and it is null for rules that
            // have no account.
            return reglas.Select(x => new ReglaClasificacionDTO
            {
                ReglaClasificacionBancariaId = x.ReglaClasificacionBancariaId,
                Patron = x.Patron,
                AplicaA = x.AplicaA,
                Accion = x.Accion,
                CuentaContableId = x.CuentaContableId,
                CuentaContable = x.CuentaContable != null
                    ? $"{x.CuentaContable.Numero} — {x.CuentaContable.Nombre}"
                    : null,
                Motivo = x.Motivo,
                Activa = x.Activa,
                Prioridad = x.Prioridad,
            }).ToList();
        }

        [HttpPost("reglas")]
        public async Task<ActionResult<Guid>> GuardarRegla(GuardarReglaClasificacionDTO dto)
        {
            var (_, inquilinoId, error) = await ObtenerUsuarioEInquilinoAsync();
            if (error != null)
            {
                return BadRequest(error);
            }

            // dto?.Patron also covers a missing body, so dto can be used without further null
            // checks below.
            if (string.IsNullOrWhiteSpace(dto?.Patron))
            {
                return BadRequest("El patrón de la regla es requerido (texto a buscar en el concepto)");
            }

            if (dto.Accion == AccionReglaClasificacion.CuentaContable)
            {
                if (dto.CuentaContableId == null)
                {
                    return BadRequest("Selecciona la cuenta contable a la que se aplicará el movimiento");
                }

                // The account must belong to the current company, otherwise the rule is rejected
                // as pointing at a missing account.
                var cuentaExiste = await context.CuentasContables
                    .AsNoTracking()
                    .AnyAsync(x => x.CuentasContablesId == dto.CuentaContableId.Value && x.InquilinoId == inquilinoId);

                if (!cuentaExiste)
                {
                    return BadRequest("La cuenta contable seleccionada no existe");
                }
            }

            ReglaClasificacionBancaria regla;
            // With an id this is an update of an existing rule of the company, and an id from
            // another company returns not found. Without an id a new rule is created and added,
            // and both paths then share the assignments below.
            if (dto.ReglaClasificacionBancariaId != null)
            {
                regla = await context.ReglasClasificacionBancaria
                    .FirstOrDefaultAsync(x => x.ReglaClasificacionBancariaId == dto.ReglaClasificacionBancariaId.Value
                                           && x.InquilinoId == inquilinoId);
                if (regla == null)
                {
                    return NotFound("No se encontró la regla");
                }
            }
            else
            {
                regla = new ReglaClasificacionBancaria
                {
                    ReglaClasificacionBancariaId = Guid.NewGuid(),
                    InquilinoId = inquilinoId,
                    FechaCreacion = DateTime.Now,
                };
                context.ReglasClasificacionBancaria.Add(regla);
            }

            regla.Patron = dto.Patron.Trim();
            regla.AplicaA = dto.AplicaA;
            regla.Accion = dto.Accion;
            // The account is kept only for ClasificarCuenta, so switching a rule to another action
            // drops any stale account.
            regla.CuentaContableId = dto.Accion == AccionReglaClasificacion.CuentaContable ? dto.CuentaContableId : null;
            // A blank reason is stored as null instead of an empty string.
            regla.Motivo = string.IsNullOrWhiteSpace(dto.Motivo) ? null : dto.Motivo.Trim();
            regla.Activa = dto.Activa;
            regla.Prioridad = dto.Prioridad;

            await context.SaveChangesAsync();
            // The id is returned for both a create and an update, so the caller can refer to the
            // saved rule.
            return regla.ReglaClasificacionBancariaId;
        }
    }
}
