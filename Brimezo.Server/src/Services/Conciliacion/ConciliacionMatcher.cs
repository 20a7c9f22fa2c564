/*
 * Proposes a reconciliation for each unreconciled deposit in one statement import, and only builds
 * suggestion objects without writing anything. GenerarSugerenciasAsync loads the tenant's data
 * once: deposits, unconfirmed income payments, pending documents, active rules, confirmed
 * counterparty accounts and clients. It indexes them into lookups and then calls Sugerir once per
 * deposit, in date order. Sugerir tries a fixed cascade and returns at the first hit:
 * classification rule, captured payment, invoice folio in the concept, known counterparty account,
 * tax ID. CrearSugerenciaPago and BuscarCombinacion then choose which of a client's pending
 * documents the amount should go to.
 */
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Server.Controllers.ControladoresOrden;
using Brimezo.Shared.Conciliacion;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Conciliacion;
using Brimezo.Shared.Models.Ordenes;

namespace Brimezo.Server.Services.Conciliacion;

/// <summary>
/// Propone, para cada depósito sin conciliar, a qué cliente y documentos debería ligarse.
/// Es sugerencia: NUNCA aplica nada.
/// </summary>
public class ConciliacionMatcher : IConciliacionMatcher
{
    /// <summary>
    /// Distancia en días entre la fecha del depósito y la fecha de un pago capturado para
    /// que se considere el mismo evento.
    /// </summary>
    private const int DiasVentanaPago = 7;

    /// <summary>Cuántos documentos de un cliente puede incluir una combinación sugerida.</summary>
    private const int MaxDocumentosPorCombinacion = 8;

    /// <summary>
    /// Two amounts are treated as equal when they differ by at most one cent. This applies to
    /// payment matching, to the single-document match and to the combination search.
    /// </summary>
    private const decimal Tolerancia = 0.01m;

    private readonly ApplicationDbContext context;

    private readonly MongoDbContext db = new();

    public ConciliacionMatcher(ApplicationDbContext context)
    {
        this.context = context;
    }

    /// <summary>
    /// Returns one suggestion per selected deposit, in the same date order, including deposits for
    /// which nothing was found (type Ninguna).
    /// </summary>
    public async Task<List<SugerenciaConciliacionDTO>> GenerarSugerenciasAsync(Guid inquilinoId, Guid importacionId)
    {
        // Only this import's unreconciled rows that carry a deposit amount are selected. Ordering
        // by date matters because, when two deposits could match the same captured payment, the
        // earlier deposit gets it.
        var depositos = await this.context.MovimientosBancarios
            .AsNoTracking()
            .Where(x => x.InquilinoId == inquilinoId
                        && x.ImportacionEstadoCuentaId == importacionId
                        && x.Estado == EstadoMovimientoBancario.Pendiente
                        && x.Deposito != null)
            .OrderBy(x => x.Fecha)
            .ToListAsync();

        // Returning early skips every other query when the import has nothing to reconcile.
        if (!depositos.Any())
        {
            return new List<SugerenciaConciliacionDTO>();
        }

        //Depósitos que ya tienen un pago ligado quedan fuera de las sugerencias.
        var pagosLigados = (await this.context.MovimientosBancarios
                .AsNoTracking()
                .Where(x => x.InquilinoId == inquilinoId && x.PagoId != null)
                .Select(x => x.PagoId!.Value)
                .ToListAsync())
            .ToHashSet();

        // Only income payments that are not yet confirmed are loaded, with their detail lines and
        // client. The client is needed for the tenant filter and for the name shown in the
        // suggestion.
        var pagos = await this.context.Pagos
            .AsNoTracking()
            .Include(x => x.DetalledePagos)
            .Include(x => x.Cliente)
            .Where(x => x.Cliente.InquilinoId == inquilinoId
                        && x.EfectoDelPago == EfectoDelPago.debe
                        && !x.PagoConfirmado)
            .ToListAsync();

        // The candidate amount is the sum of the detail lines' ImportePagado. Payments with no
        // detail lines, or whose lines total zero or less, are dropped, so they can never match a
        // deposit.
        var pagosCandidatos = pagos
            .Where(x => !pagosLigados.Contains(x.PagoId))
            .Select(x => new PagoCandidato
            {
                Pago = x,
                Monto = x.DetalledePagos?.Sum(d => d.ImportePagado) ?? 0
            })
            .Where(x => x.Monto > 0)
            .ToList();

        // Pending documents are loaded for the whole tenant and feed both the per-client and the
        // per-folio lookups.
        var documentos = await PagosController.ObtenerDocumentosPendientesInternoAsync(this.context, this.db, inquilinoId, null, null);

        //Documentos por cliente y por folio de factura.
        var documentosPorCliente = documentos
            .GroupBy(x => x.ClienteId)
            .ToDictionary(g => g.Key, g => g.ToList());

        // Keys are normalized folios, so differently punctuated or cased spellings of the same
        // folio land together. Several documents may share a key, and documents without a usable
        // folio are left out.
        var documentosPorFolio = new Dictionary<string, List<DocumentoPendientePagoDTO>>();

        foreach (var documento in documentos)
        {
            var folio = NormalizarFolio(documento.FacturaFolio);

            if (folio == null)
            {
                continue;
            }

            if (!documentosPorFolio.TryGetValue(folio, out var lista))
            {
                documentosPorFolio[folio] = lista = new List<DocumentoPendientePagoDTO>();
            }

            lista.Add(documento);
        }

        // Only active rules are loaded. CuentaContable is included because its name goes into the
        // suggestion text.
        var reglas = await this.context.ReglasClasificacionBancaria
            .AsNoTracking()
            .Include(x => x.CuentaContable)
            .Where(x => x.InquilinoId == inquilinoId && x.Activa)
            .ToListAsync();

        //Cuentas de contraparte ya confirmadas contra clientes.
        var clientePorCuenta = (await this.context.CuentasContraparteCliente
                .AsNoTracking()
                .Where(x => x.InquilinoId == inquilinoId)
                .ToListAsync())
            .GroupBy(x => x.CuentaContraparte)
            .ToDictionary(g => g.Key, g => g.First().ClienteId);

        var clientes = await this.context.Clientes
            .AsNoTracking()
            .Where(x => x.InquilinoId == inquilinoId)
            .Select(x => new { x.ClienteId, x.Nombre, x.Rfc })
            .ToListAsync();

        // RFC keys are trimmed and upper-cased, the same way the deposit's RfcDetectado is looked
        // up later. One RFC can belong to several clients, so each key holds a list.
        var clientesPorRfc = clientes
            .Where(x => !string.IsNullOrWhiteSpace(x.Rfc))
            .GroupBy(x => x.Rfc.Trim().ToUpperInvariant())
            .ToDictionary(
                g => g.Key,
                g => g.Select(c => new ClienteLigero { ClienteId = c.ClienteId, Nombre = c.Nombre }).ToList());

        var nombrePorCliente = clientes
            .ToDictionary(x => x.ClienteId, x => x.Nombre);

        var sugerencias = new List<SugerenciaConciliacionDTO>();
        // Shared across the whole loop, so a captured payment is proposed for at most one deposit
        // in this run.
        var pagosYaSugeridos = new HashSet<Guid>();

        foreach (var mov in depositos)
        {
            var sugerencia = Sugerir(mov, reglas, pagosCandidatos, pagosYaSugeridos, documentosPorCliente,
                documentosPorFolio, clientePorCuenta, clientesPorRfc, nombrePorCliente);

            // Only captured-payment suggestions reserve a payment. Document-based suggestions do
            // not block the same documents from being proposed for other deposits.
            if (sugerencia.Tipo == TipoSugerenciaConciliacion.ConfirmarPagoExistente && sugerencia.PagoId != null)
            {
                pagosYaSugeridos.Add(sugerencia.PagoId.Value);
            }

            sugerencias.Add(sugerencia);
        }

        return sugerencias;
    }

    /// <summary>
    /// Applies the strategies in priority order and returns the first one that produces something.
    /// A later strategy is therefore only reached when every earlier one found nothing.
    /// </summary>
    private SugerenciaConciliacionDTO Sugerir(
        MovimientoBancario mov,
        List<ReglaClasificacionBancaria> reglas,
        List<PagoCandidato> pagosCandidatos,
        HashSet<Guid> pagosYaSugeridos,
        Dictionary<Guid, List<DocumentoPendientePagoDTO>> documentosPorCliente,
        Dictionary<string, List<DocumentoPendientePagoDTO>> documentosPorFolio,
        Dictionary<string, Guid> clientePorCuenta,
        Dictionary<string, List<ClienteLigero>> clientesPorRfc,
        Dictionary<Guid, string> nombrePorCliente)
    {
        // Cannot be null here, because the loading query admitted only rows with a deposit value.
        var monto = mov.Deposito!.Value;

        //1) Una regla de clasificación. Su sugerencia no lleva cliente ni documentos.
        var regla = ReglaClasificacionEvaluador.PrimeraCoincidencia(reglas, mov.Concepto, true);

        // A matching rule outranks every other signal. Its suggestion carries only the rule, its
        // action and the account name, with no client, payment or documents.
        if (regla != null)
        {
            return new SugerenciaConciliacionDTO
            {
                MovimientoBancarioId = mov.MovimientoBancarioId,
                Tipo = TipoSugerenciaConciliacion.Clasificar,
                Confianza = ConfianzaSugerencia.Alta,
                ReglaId = regla.ReglaClasificacionBancariaId,
                AccionRegla = regla.Accion,
                CuentaContableNombre = regla.CuentaContable?.Nombre,
                Motivo = regla.Accion == AccionReglaClasificacion.CuentaContable
                    ? $"Regla \"{regla.Patron}\": aplicar a la cuenta contable {regla.CuentaContable?.Nombre}"
                    : $"Regla \"{regla.Patron}\": ignorar{(string.IsNullOrWhiteSpace(regla.Motivo) ? string.Empty : $" ({regla.Motivo})")}"
            };
        }

        //2) Un pago ya capturado por el mismo monto dentro de la ventana de días.
        var pagosCoincidentes = pagosCandidatos
            .Where(x => !pagosYaSugeridos.Contains(x.Pago.PagoId))
            .Where(x => Math.Abs(x.Monto - monto) <= Tolerancia)
            .Where(x => !x.Pago.FechaPago.HasValue
                        || Math.Abs((x.Pago.FechaPago.Value.Date - mov.Fecha.Date).TotalDays) <= DiasVentanaPago)
            .OrderBy(x => x.Pago.FechaPago.HasValue
                ? Math.Abs((x.Pago.FechaPago.Value.Date - mov.Fecha.Date).TotalDays)
                : DiasVentanaPago + 1)
            .ToList();

        // Candidates must be within one cent of the deposit and within seven days of it, or have
        // no payment date. Closer dates come first, and undated payments sort as eight days,
        // behind every dated one. For a deposit on day 10 with matching payments on days 8 and 15,
        // the day-8 payment is chosen. Because two candidates matched, confidence drops to Media.
        if (pagosCoincidentes.Any())
        {
            var pago = pagosCoincidentes.First();

            return new SugerenciaConciliacionDTO
            {
                MovimientoBancarioId = mov.MovimientoBancarioId,
                Tipo = TipoSugerenciaConciliacion.ConfirmarPagoExistente,
                Confianza = pagosCoincidentes.Count == 1 ? ConfianzaSugerencia.Alta : ConfianzaSugerencia.Media,
                Motivo = pagosCoincidentes.Count == 1
                    ? $"Pago {pago.Pago.FolioPago} capturado por el mismo monto (falta confirmarlo)"
                    : $"{pagosCoincidentes.Count} pagos capturados por el mismo monto; se sugiere el más cercano por fecha",
                PagoId = pago.Pago.PagoId,
                FolioPago = pago.Pago.FolioPago,
                FechaPago = pago.Pago.FechaPago,
                MontoPago = pago.Monto,
                ClienteId = pago.Pago.ClienteId,
                ClienteNombre = pago.Pago.Cliente?.Nombre
            };
        }

        //3) Folio de factura detectado en el concepto del depósito.
        var folios = (mov.FoliosDetectados ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(NormalizarFolio)
            .Where(x => x != null)
            .Distinct()
            .ToList();

        // Detected folios are normalized like document folios, so "f-12" in the concept matches a
        // document with folio "F12".
        if (folios.Any())
        {
            // A document reachable through more than one detected folio appears only once,
            // deduplicated by the (OrdenId, FacturaOrdenId) pair.
            var documentosDetectados = folios
                .Where(documentosPorFolio.ContainsKey)
                .SelectMany(f => documentosPorFolio[f])
                .GroupBy(d => (d.OrdenId, d.FacturaOrdenId))
                .Select(g => g.First())
                .ToList();

            if (documentosDetectados.Any())
            {
                // The suggested client is the one on the first detected document. Its name comes
                // from the client table when present, otherwise from the document itself.
                var clienteFolio = documentosDetectados[0].ClienteId;
                var sugerenciaFolio = CrearSugerenciaPago(mov, clienteFolio,
                    nombrePorCliente.TryGetValue(clienteFolio, out var nombreFolio) ? nombreFolio : documentosDetectados[0].ClienteNombre,
                    documentosDetectados.Where(d => d.ClienteId == clienteFolio).ToList(), monto);

                // The folio explanation is prefixed to whatever reason CrearSugerenciaPago
                // produced.
                sugerenciaFolio.Motivo = $"Folio(s) {string.Join(", ", folios)} en el concepto del depósito. {sugerenciaFolio.Motivo}";

                return sugerenciaFolio;
            }
        }

        //4) Cuenta de contraparte ya confirmada contra un cliente.
        if (!string.IsNullOrWhiteSpace(mov.CuentaContraparte)
            && clientePorCuenta.TryGetValue(mov.CuentaContraparte, out var clienteCuenta))
        {
            // A client with no pending documents still gets a suggestion, with confidence Ninguna.
            // Step 4 returns in that case too, so the RFC step is never tried once the account is
            // known.
            var documentosCliente = documentosPorCliente.TryGetValue(clienteCuenta, out var lista) ? lista : new List<DocumentoPendientePagoDTO>();
            var nombreCliente = nombrePorCliente.GetValueOrDefault(clienteCuenta);
            var sugerenciaCuenta = CrearSugerenciaPago(mov, clienteCuenta, nombreCliente, documentosCliente, monto);

            sugerenciaCuenta.Motivo = $"La cuenta {mov.CuentaContraparte} está identificada como {nombreCliente}. {sugerenciaCuenta.Motivo}";

            return sugerenciaCuenta;
        }

        //5) RFC emisor detectado contra los clientes de la empresa.
        if (!string.IsNullOrWhiteSpace(mov.RfcDetectado)
            && clientesPorRfc.TryGetValue(mov.RfcDetectado.Trim().ToUpperInvariant(), out var clientesRfc))
        {
            // Each client sharing the RFC gets its own candidate suggestion. Only a strictly
            // higher confidence replaces the current best, so on a tie the first client in the
            // list wins.
            SugerenciaConciliacionDTO mejor = null;

            foreach (var cliente in clientesRfc)
            {
                var documentosCliente = documentosPorCliente.TryGetValue(cliente.ClienteId, out var lista) ? lista : new List<DocumentoPendientePagoDTO>();
                var candidata = CrearSugerenciaPago(mov, cliente.ClienteId, cliente.Nombre, documentosCliente, monto);

                if (mejor == null || candidata.Confianza > mejor.Confianza)
                {
                    mejor = candidata;
                }
            }

            if (mejor != null)
            {
                mejor.Motivo = $"RFC {mov.RfcDetectado} corresponde a {mejor.ClienteNombre}. {mejor.Motivo}";

                return mejor;
            }
        }

        //6) Nada: la pantalla muestra "Sin coincidencias" y la asignación manual.
        var señales = new List<string>();

        // With no match, any tax ID, account or cheque flag found on the deposit is listed to help
        // the person assign the client manually.
        if (!string.IsNullOrWhiteSpace(mov.RfcDetectado))
        {
            señales.Add($"RFC {mov.RfcDetectado} (sin cliente registrado)");
        }

        if (!string.IsNullOrWhiteSpace(mov.CuentaContraparte))
        {
            señales.Add($"cuenta {mov.CuentaContraparte} (sin mapear)");
        }

        if (mov.EsCheque)
        {
            señales.Add("cheque");
        }

        return new SugerenciaConciliacionDTO
        {
            MovimientoBancarioId = mov.MovimientoBancarioId,
            Tipo = TipoSugerenciaConciliacion.Ninguna,
            Confianza = ConfianzaSugerencia.Ninguna,
            Motivo = señales.Any()
                ? $"Sin coincidencias. Señales encontradas: {string.Join(", ", señales)}"
                : "Sin coincidencias; asigna el cliente manualmente"
        };
    }

    /// <summary>
    /// Arma la sugerencia de pago para un cliente: documentos pendientes que cuadren con el
    /// depósito, 1 a 1 por saldo o combinación exacta; si no hay exacta, reparte al más viejo.
    /// </summary>
    private static SugerenciaConciliacionDTO CrearSugerenciaPago(MovimientoBancario mov, Guid clienteId, string clienteNombre, List<DocumentoPendientePagoDTO> documentos, decimal monto)
    {
        // The result is always of type CrearPago for the given client. Only the
        // confidence, reason and document list vary, depending on which of the steps below
        // succeeds.
        var sugerencia = new SugerenciaConciliacionDTO
        {
            MovimientoBancarioId = mov.MovimientoBancarioId,
            Tipo = TipoSugerenciaConciliacion.CrearPago,
            ClienteId = clienteId,
            ClienteNombre = clienteNombre
        };

        // Documents with zero or negative pending balance cannot receive money and are ignored
        // from here on.
        var pendientes = documentos.Where(d => d.Pendiente > 0).ToList();

        if (!pendientes.Any())
        {
            sugerencia.Confianza = ConfianzaSugerencia.Ninguna;
            sugerencia.Motivo = "El cliente no tiene documentos con saldo pendiente; captura el pago manualmente";

            return sugerencia;
        }

        //Un solo documento por el monto exacto.
        var exacto = pendientes.FirstOrDefault(d => Math.Abs(d.Pendiente - monto) <= Tolerancia);

        // When several documents have that exact balance, the first one in list order is used, and
        // it receives the whole deposit amount.
        if (exacto != null)
        {
            sugerencia.Confianza = ConfianzaSugerencia.Alta;
            sugerencia.Motivo = $"El documento {DescribirDocumento(exacto)} tiene exactamente ese saldo pendiente";
            sugerencia.Documentos.Add(MapearDocumento(exacto, monto));

            return sugerencia;
        }

        //Combinación de documentos cuya suma pendiente sea el monto exacto (subset-sum pequeño).
        var combinacion = BuscarCombinacion(pendientes, monto);

        // Each document in the combination is assigned its full pending balance, and together they
        // make up the deposit.
        if (combinacion != null)
        {
            sugerencia.Confianza = ConfianzaSugerencia.Media;

            sugerencia.Motivo = $"{combinacion.Count} documentos suman exactamente el depósito";
            sugerencia.Documentos.AddRange(combinacion.Select(d => MapearDocumento(d, d.Pendiente)));

            return sugerencia;
        }

        //Sin cuadre exacto: reparte el monto entre los documentos más antiguos para
        //ayudar al analista. Queda sin confianza.
        sugerencia.Confianza = ConfianzaSugerencia.Ninguna;
        sugerencia.Motivo = $"No hay combinación exacta; se propone abonar a los documentos más antiguos";

        // Fallback distribution, in FolioOrden order. A deposit of 1,000 against pending balances
        // 600 and 700 assigns 600 to the first document and 400 to the second. Against a single
        // pending 300, it assigns 300 and leaves 700 over.
        var restante = monto;

        foreach (var doc in pendientes.OrderBy(d => d.FolioOrden))
        {
            if (restante <= 0)
            {
                break;
            }

            var importe = Math.Min(doc.Pendiente, restante);
            sugerencia.Documentos.Add(MapearDocumento(doc, importe));
            restante -= importe;
        }

        // Any amount left over beyond one cent is appended to the reason, formatted with two
        // decimals.
        if (restante > Tolerancia)
        {
            sugerencia.Motivo += $"; quedan {restante:N2} sin documento al cual aplicar";
        }

        return sugerencia;
    }

    /// <summary>
    /// The assigned amount is rounded to two decimals. Total and Pendiente are carried over as they
    /// are.
    /// </summary>
    private static DocumentoSugeridoDTO MapearDocumento(DocumentoPendientePagoDTO doc, decimal importe)
    {
        return new DocumentoSugeridoDTO
        {
            OrdenId = doc.OrdenId,
            FacturaOrdenId = doc.FacturaOrdenId,
            FolioOrden = doc.FolioOrden,
            FacturaFolio = doc.FacturaFolio,
            Total = doc.Total,
            Pendiente = doc.Pendiente,
            ImporteAsignado = decimal.Round(importe, 2)
        };
    }

    /// <summary>
    /// Describes the document by its invoice folio when it has one, otherwise by its order folio.
    /// </summary>
    private static string DescribirDocumento(DocumentoPendientePagoDTO doc)
    {
        return !string.IsNullOrWhiteSpace(doc.FacturaFolio)
            ? $"factura {doc.FacturaFolio}"
            : $"orden {doc.FolioOrden}";
    }

    /// <summary>
    /// Busca un subconjunto de documentos (2..MaxDocumentosPorCombinacion) cuya suma
    /// pendiente sea el monto del depósito. Backtracking acotado; null si no hay.
    /// </summary>
    private static List<DocumentoPendientePagoDTO> BuscarCombinacion(List<DocumentoPendientePagoDTO> documentos, decimal objetivo)
    {
        //Solo candidatos que por sí solos no excedan el objetivo, del más grande al más chico.
        var ordenados = documentos
            .Where(d => d.Pendiente > 0 && d.Pendiente <= objetivo + Tolerancia)
            .OrderByDescending(d => d.Pendiente)
            .ToList();

        // At least two candidates are needed, because single-document matches were already tried
        // by the caller and Buscar accepts only subsets of two or more.
        if (ordenados.Count < 2)
        {
            return null;
        }

        var seleccion = new List<DocumentoPendientePagoDTO>();
        // The budget is shared by every recursive call through the closure and decreases once per
        // call. When it runs out, the search reports failure, so null can also mean the search was
        // cut short.
        var presupuesto = 200000; //tope de nodos explorados

        // The search starts at the first, largest candidate with the full deposit as the remaining
        // target.
        if (Buscar(0, objetivo))
        {
            // The caller receives its own copy of the selection that reached the target.
            return new List<DocumentoPendientePagoDTO>(seleccion);
        }

        return null;

        // This is a depth-first search. Each level may only pick documents after the previous
        // pick's index, so every document is used at most once and each subset is tried in only
        // one order. For a target of 1,500 with balances 1,000, 700 and 500, it picks 1,000, skips
        // 700 as too large for the remaining 500, then picks 500 and succeeds.
        bool Buscar(int indice, decimal restante)
        {
            if (--presupuesto <= 0)
            {
                return false;
            }

            // Reaching the target counts only when at least two documents are selected.
            if (Math.Abs(restante) <= Tolerancia)
            {
                return seleccion.Count >= 2;
            }

            // The branch stops when it overshoots by more than a cent, runs out of candidates, or
            // already holds the maximum number of documents.
            if (restante < -Tolerancia || indice >= ordenados.Count || seleccion.Count >= MaxDocumentosPorCombinacion)
            {
                return false;
            }

            for (var i = indice; i < ordenados.Count; i++)
            {
                var doc = ordenados[i];

                // Candidates larger than what remains are skipped rather than ending the loop,
                // since later entries are smaller and may still fit.
                if (doc.Pendiente > restante + Tolerancia)
                {
                    continue;
                }

                seleccion.Add(doc);

                if (Buscar(i + 1, restante - doc.Pendiente))
                {
                    return true;
                }

                // Undo the pick before trying the next candidate at this level.
                seleccion.RemoveAt(seleccion.Count - 1);

                // Once a deeper call has used up the budget, the remaining siblings are not
                // explored.
                if (presupuesto <= 0)
                {
                    return false;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Keeps only letters and digits, upper-cased, so " f-00123 " becomes "F00123". Input that is
    /// blank, or that has no letters or digits, yields null and is excluded by every caller.
    /// </summary>
    private static string NormalizarFolio(string folio)
    {
        if (string.IsNullOrWhiteSpace(folio))
        {
            return null;
        }

        var limpio = new string(folio.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

        return limpio.Length > 0 ? limpio : null;
    }

    /// <summary>
    /// Pairs a payment with the total of its detail lines, so that sum is computed once rather than
    /// once per deposit.
    /// </summary>
    private class PagoCandidato
    {
        public Pago Pago { get; set; }
        public decimal Monto { get; set; }
    }

    /// <summary>
    /// Holds just the id and name needed for tax-ID matches, instead of full client entities.
    /// </summary>
    private class ClienteLigero
    {
        public Guid ClienteId { get; set; }
        public string Nombre { get; set; }
    }
}
