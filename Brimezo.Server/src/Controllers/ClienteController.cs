/*
 * Exposes admin-only HTTP endpoints that read and change customer and supplier records, always
 * scoped to the company (Inquilino) of the user behind the bearer token. Each action first loads
 * the current ApplicationUser with its Inquilino and then filters every query by that InquilinoId,
 * so a record id from another company gets NotFound rather than data. Creation writes the Cliente,
 * a per-client ConfiguraciondelSistema and one ConfiguracionAjustes row per concept type in a
 * single SaveChangesAsync, and GuardarAjuste later replaces those rows one type at a time. CSF
 * PDFs are either only parsed, or stored through ArchivosRepositorio and linked by a
 * ClienteDocumento row whose ArchivoId is used for download. The private helpers share the user
 * lookup, the ownership check and the document listing.
 */
using AutoMapper;
using Hangfire;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.DataProtection.KeyManagement;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using MongoDB.Driver;
using Brimezo.Client.Helpers;
using Brimezo.Server.Contexts;
using Brimezo.Server.Helpers;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Helpers;
using Brimezo.Shared.Models;
using Brimezo.Shared.Models.Configuraciones;
using Brimezo.Shared.Models.ClienteModel;
using System.IO;



namespace Brimezo.Server.Controllers
{
    /// <summary>
    /// Routes resolve to api/Cliente; the class attribute requires a Bearer-authenticated user in
    /// the admin role for every action, and ApiController turns model-binding failures into a 400
    /// before an action body runs.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    [Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
    public class ClienteController : ControllerBase
    {
        /// <summary>
        /// EF Core context whose tracked changes each action commits with one SaveChangesAsync
        /// call, so an early return discards anything added to it before that point.
        /// </summary>
        private readonly ApplicationDbContext context;

        /// <summary>
        /// Used only to map the request principal to an ApplicationUser; the company is then
        /// reloaded through context with Include, because the Inquilino navigation is needed.
        /// </summary>
        private readonly UserManager<ApplicationUser> _userManager;
        private readonly ILogger<ClienteController> logger;
        /// <summary>
        /// Used in Post to read the require-invoice flag from the list of global adjustments.
        /// </summary>
        private readonly IAjustesdelSistema _ajustesdelSistema;

        public ClienteController(
            ApplicationDbContext context,
            UserManager<ApplicationUser> userManager,
            ILogger<ClienteController> logger,
            IAjustesdelSistema ajustesdelSistema)

        {
            this.context = context;
            _userManager = userManager;
            this.logger = logger;
            _ajustesdelSistema = ajustesdelSistema;
        }

        /// <summary>
        /// Returns one page of the company's clients and suppliers; the requested page size is
        /// overwritten with 100, so only the page number from the query string has any effect.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult<List<Cliente>>> Get([FromQuery] PaginacionDTO paginacion)
        {
            paginacion.CantidadRegistros = 100;

            var user = await _userManager.GetUserAsync(HttpContext.User);
            // Loads the user together with its Inquilino, because the company id is what filters
            // the clients below.
            var usercontodo = context.Users
                .Where(x => x.Id == user.Id)
                .Include(x => x.Inquilino)
                .FirstOrDefault();

            logger.LogDebug(
                "Consultando clientes del inquilino {InquilinoId}. Pagina {Pagina}; registros por pagina {PageSize}",
                usercontodo.Inquilino.InquilinoId,
                paginacion.Pagina,
                paginacion.CantidadRegistros);

            // Tenant filter; everything after this sees only this company's rows.
            var queryable = context.Clientes.Where(x => x.InquilinoId == usercontodo.Inquilino.InquilinoId).AsQueryable();

            // Receives the whole filtered query, before Paginar narrows it, together with the
            // forced page size of 100.
            await HttpContext.InsertarParametrosPaginacionEnRespuesta(queryable, paginacion.CantidadRegistros);
            return await queryable.Paginar(paginacion).ToListAsync();
        }

        /// <summary>
        /// Creates a client or supplier with its per-client settings and returns the new ClienteId.
        /// All validation runs before anything is tracked. InquilinoId, ClienteId, FechadeAlta and
        /// Activo are always set by the server, overriding any values in the body. Nothing is
        /// persisted until the final SaveChangesAsync, so a concept rejected inside the loop leaves
        /// no partial client behind.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult<Guid>> Post(ClienteConfiguracionAjuste clienteconfiguracion)
        {
            if (clienteconfiguracion?.Cliente == null)
            {
                return BadRequest("Debe indicar el cliente.");
            }

            var user = await _userManager.GetUserAsync(HttpContext.User);
            if (user == null)
            {
                return BadRequest("Sesión inválida.");
            }

            var usercontodo = context.Users
                .Where(x => x.Id == user.Id)
                .Include(x => x.Inquilino)
                .FirstOrDefault();

            if (usercontodo?.Inquilino == null)
            {
                return BadRequest("El usuario no pertenece a una empresa.");
            }

            clienteconfiguracion.Cliente.InquilinoId = usercontodo.Inquilino.InquilinoId;

            // Only clients, not suppliers, must carry a ModalidadFacturacion that is a declared
            // enum member; a raw integer with no named member is rejected.
            if (clienteconfiguracion.Cliente.ClienteProveedor == ClienteProveedor.Cliente &&
                !Enum.IsDefined(typeof(ModalidadFacturacionCliente), clienteconfiguracion.Cliente.ModalidadFacturacion))
            {
                return BadRequest("La política de facturación del cliente no es válida.");
            }

            // A client set to SiempreFacturar must arrive with at least one non-null concept of
            // type UsoCFDI; a null Conceptos list counts as none through the ?? false.
            if (clienteconfiguracion.Cliente.ClienteProveedor == ClienteProveedor.Cliente &&
                clienteconfiguracion.Cliente.ModalidadFacturacion == ModalidadFacturacionCliente.SiempreFacturar &&
                !(clienteconfiguracion.Conceptos?.Any(x => x != null && x.Tipo == TipoDeConcepto.UsoCFDI) ?? false))
            {
                return BadRequest("Seleccione el Uso CFDI predeterminado para un cliente que siempre factura.");
            }

            // Server-generated key; any id in the body is discarded and the caller learns the new
            // one from the return value.
            clienteconfiguracion.Cliente.ClienteId = Guid.NewGuid();
            clienteconfiguracion.Cliente.FechadeAlta = DateTime.Now;
            clienteconfiguracion.Cliente.Activo = true;
            // Iterates Contacto without a null check, so the body has to carry a contact list,
            // which may be empty.
            foreach (var contacto in clienteconfiguracion.Cliente.Contacto)
            {
                contacto.Fecha_Registro = DateTime.Now;
            }
            // The new instance is replaced at once by the bound object, so the tracked entity is
            // the one from the request, and Add also starts tracking the Direccion and Contacto
            // entries reachable from it.
            var cliente = new Cliente();
            //Se crea el cliente
            cliente = clienteconfiguracion.Cliente;
            context.Clientes.Add(cliente);

            //Se obtiene la configuracion del sistema del cliente por defecto
            var ConfiguraciondelSistema = new ConfiguraciondelSistema();
            // Every new client gets its own settings row keyed to its ClienteId; GuardarAjuste and
            // Put later find it by InquilinoId and ClienteId.
            ConfiguraciondelSistema.ConfiguraciondelSistemaId = Guid.NewGuid();

            ConfiguraciondelSistema.InquilinoId = usercontodo.Inquilino.InquilinoId;
            ConfiguraciondelSistema.ClienteId = clienteconfiguracion.Cliente.ClienteId;
            // The relation to the client is carried by the ClienteId foreign key alone.
            ConfiguraciondelSistema.Cliente = null;
            context.ConfiguraciondelSistema.Add(ConfiguraciondelSistema);

            //Se agregan los conceptos en la configuracion antes de obtener la configuracion del sistema
            if (clienteconfiguracion.Conceptos != null)
            {
                // Drops null and empty-Guid entries and keeps one concept per Tipo, the first in
                // request order; e.g. concepts A and B of the same Tipo followed by C of another
                // Tipo yield [A, C].
                var conceptosUnicos = clienteconfiguracion.Conceptos
                    .Where(x => x != null && x.ConceptoId != Guid.Empty)
                    .GroupBy(x => x.Tipo)
                    .Select(x => x.First())
                    .ToList();

                foreach (var item in conceptosUnicos)
                {
                    // Each concept is looked up within the company, so an id from another company
                    // fails just like an unknown one, and the stored concept's Tipo, not the
                    // request's, is written to the settings row.
                    var concepto = await context.Conceptos.FirstOrDefaultAsync(
                        x => x.ConceptoId == item.ConceptoId &&
                             x.InquilinoId == usercontodo.Inquilino.InquilinoId);
                    if (concepto == null)
                    {
                        return BadRequest($"El concepto {item.ConceptoId} no existe para este inquilino.");
                    }

                    // Points at the settings row added above through its generated id; both are
                    // inserted in the same save.
                    context.ConfiguracionAjustes.Add(new ConfiguracionAjustes
                    {
                        ConfiguraciondelSistemaId = ConfiguraciondelSistema.ConfiguraciondelSistemaId,
                        ConceptoId = concepto.ConceptoId,
                        TipoConcepto = concepto.Tipo,
                    });
                }
            }

            // These queries hit the database, so the client, settings row and adjustments added
            // above, which are not yet saved, are not among their results.
            var configuracion = context.ConfiguraciondelSistema
                .Where(x => x.InquilinoId == usercontodo.Inquilino.InquilinoId).ToList();

            var ajusteglobal = new List<ConfiguracionAjustes>();

            foreach (var ajuste in configuracion)
            {
                // Loads every ConfiguracionAjustes whose concept is at the Global level; the query
                // does not use the loop variable, so the list is the same on each pass and stays
                // empty when the company has no settings rows.
                ajusteglobal = context.ConfiguracionAjustes
                .Include(x => x.Concepto)
                .Where(x=>x.Concepto.Jerarquia == Jerarquia.Global).ToList();
            }
            var RequiereFactura = _ajustesdelSistema.ObtenerAjustesGlobalesBoolRequiereFactura(ajusteglobal);

            // Commits the client, its addresses and contacts, the settings row and its adjustments
            // together.
            await context.SaveChangesAsync();
            
            return clienteconfiguracion.Cliente.ClienteId;
        }

        /// <summary>
        /// Sets which concept a client uses for one concept type, keeping at most one
        /// ConfiguracionAjustes per type in the client's settings row. It creates that settings row
        /// if none exists, returns without writing when the same concept is already chosen, and
        /// otherwise deletes the old row and inserts the new one in a single save.
        /// </summary>
        [HttpPost("{clienteId}/Ajuste")]
        public async Task<ActionResult> GuardarAjuste(Guid clienteId, [FromBody] ConfiguracionAjustes ajuste)
        {
            // Guid.Empty counts as no concept given.
            if (ajuste == null || ajuste.ConceptoId == Guid.Empty)
            {
                return BadRequest("Debe indicar el concepto.");
            }

            var user = await _userManager.GetUserAsync(HttpContext.User);
            var usercontodo = context.Users
                .Where(x => x.Id == user.Id)
                .Include(x => x.Inquilino)
                .FirstOrDefault();
            var inquilinoId = usercontodo.Inquilino.InquilinoId;

            // The client must belong to the caller's company; otherwise NotFound, so ids from
            // other companies look the same as unknown ids.
            var existeCliente = await context.Clientes.AnyAsync(x => x.ClienteId == clienteId && x.InquilinoId == inquilinoId);
            if (!existeCliente)
            {
                return NotFound();
            }

            var concepto = await context.Conceptos.FirstOrDefaultAsync(
                x => x.ConceptoId == ajuste.ConceptoId && x.InquilinoId == inquilinoId);
            if (concepto == null)
            {
                return BadRequest("El concepto no existe para este inquilino.");
            }

            // The request's TipoConcepto must match the stored concept's Tipo, because the
            // existing row is located by TipoConcepto below; a concept sent under a different type
            // is rejected.
            if (concepto.Tipo != ajuste.TipoConcepto)
            {
                return BadRequest("El tipo del concepto no coincide con el ajuste.");
            }

            // Covers clients without a settings row; a row created here is saved together with the
            // adjustment.
            var configuracion = await context.ConfiguraciondelSistema.FirstOrDefaultAsync(
                x => x.InquilinoId == inquilinoId && x.ClienteId == clienteId);
            if (configuracion == null)
            {
                configuracion = new ConfiguraciondelSistema
                {
                    ConfiguraciondelSistemaId = Guid.NewGuid(),
                    InquilinoId = inquilinoId,
                    ClienteId = clienteId
                };
                context.ConfiguraciondelSistema.Add(configuracion);
            }

            // Keyed by type, so each client holds one concept per TipoConcepto; when the settings
            // row was just created this finds nothing, since that row is not saved yet.
            var ajusteExistente = await context.ConfiguracionAjustes.FirstOrDefaultAsync(
                x => x.ConfiguraciondelSistemaId == configuracion.ConfiguraciondelSistemaId &&
                     x.TipoConcepto == ajuste.TipoConcepto);

            // Same concept already selected: nothing to write.
            if (ajusteExistente != null && ajusteExistente.ConceptoId == concepto.ConceptoId)
            {
                return Ok();
            }

            if (ajusteExistente != null)
            {
                // Replaces the row as a whole (remove, then add) instead of changing ConceptoId on
                // it.
                context.Remove(ajusteExistente);
            }

            context.ConfiguracionAjustes.Add(new ConfiguracionAjustes
            {
                ConfiguraciondelSistemaId = configuracion.ConfiguraciondelSistemaId,
                ConceptoId = concepto.ConceptoId,
                TipoConcepto = concepto.Tipo,
            });
            await context.SaveChangesAsync();
            return Ok();
        }

        /// <summary>
        /// Reads the data out of an uploaded CSF PDF and returns it without storing anything or
        /// touching the database. The limit is 10 * 1024 * 1024 = 10,485,760 bytes of content, so a
        /// file one byte larger is rejected before parsing. A result with a blank RFC counts as
        /// unreadable.
        /// </summary>
        [HttpPost("CSF")]
        public ActionResult<CsfClienteDataDTO> ParseCsf([FromBody] CsfUploadDTO dto)
        {
            if (dto == null || dto.Content == null || dto.Content.Length == 0)
                return BadRequest("Contenido vacio");

            if (dto.Content.Length > 10 * 1024 * 1024)
                return BadRequest("El archivo excede 10 MB");

            try
            {
                // Any exception from the parser is logged with the file name and mapped to a
                // generic 400, so parser details never reach the caller.
                var data = CsfPdfParser.Parse(dto.Content);
                if (string.IsNullOrWhiteSpace(data.Rfc))
                    return BadRequest("No se pudo leer el RFC de la CSF.");

                return data;
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "No se pudo procesar la CSF {FileName}", dto.FileName);
                return BadRequest("No se pudo procesar el PDF de la CSF.");
            }
        }

        /// <summary>
        /// Lists metadata of the client's stored documents, newest upload first; Unauthorized when
        /// the user has no company, NotFound when the client belongs to another company.
        /// </summary>
        [HttpGet("{clienteId}/Documentos")]
        public async Task<ActionResult<List<ClienteDocumentoDTO>>> GetDocumentos(Guid clienteId)
        {
            var usercontodo = await ObtenerUsuarioConInquilino();
            if (usercontodo?.Inquilino == null)
                return Unauthorized();

            var inquilinoId = usercontodo.Inquilino.InquilinoId;
            var perteneceAlInquilino = await ClientePerteneceAInquilino(clienteId, inquilinoId);
            if (!perteneceAlInquilino)
                return NotFound();

            return await ObtenerDocumentosCliente(clienteId, inquilinoId);
        }

        /// <summary>
        /// Validates and stores a CSF PDF while keeping a single CSF record per client: a later
        /// upload reuses the existing ClienteDocumento and points it at the newly stored file.
        /// </summary>
        [HttpPost("{clienteId}/Documentos/CSF")]
        public async Task<ActionResult<ClienteDocumentoDTO>> GuardarDocumentoCsf(Guid clienteId, [FromBody] CsfUploadDTO dto)
        {
            // Payload checks run before any database access.
            var validacion = ValidarDocumentoCsf(dto);
            if (!string.IsNullOrWhiteSpace(validacion))
                return BadRequest(validacion);

            var usercontodo = await ObtenerUsuarioConInquilino();
            if (usercontodo?.Inquilino == null)
                return Unauthorized();

            var inquilinoId = usercontodo.Inquilino.InquilinoId;
            var perteneceAlInquilino = await ClientePerteneceAInquilino(clienteId, inquilinoId);
            if (!perteneceAlInquilino)
                return NotFound();

            // The name is reduced to a bare file name ending in .pdf before storage, and the same
            // name is kept on the document row.
            var nombreArchivo = ObtenerNombreDocumentoCsf(dto.FileName, clienteId);
            Guid archivoId;
            using (var stream = new MemoryStream(dto.Content))
            {
                // The file is written to storage before the database row changes; the returned id
                // is what links the row to the stored bytes.
                archivoId = ArchivosRepositorio.GuardarMemoryStream(stream, nombreArchivo, inquilinoId);
            }

            // Looked up by company, client and type, which is how at most one CSF row per client
            // is maintained.
            var documento = await context.ClienteDocumentos.FirstOrDefaultAsync(
                x => x.InquilinoId == inquilinoId && x.ClienteId == clienteId && x.Tipo == TipoDocumentoCliente.CSF);
            if (documento == null)
            {
                documento = new ClienteDocumento
                {
                    ClienteDocumentoId = Guid.NewGuid(),
                    ClienteId = clienteId,
                    InquilinoId = inquilinoId,
                    Tipo = TipoDocumentoCliente.CSF
                };
                context.ClienteDocumentos.Add(documento);
            }

            documento.NombreArchivo = nombreArchivo;
            // Falls back to application/pdf when the upload gave no content type; validation
            // already required a .pdf name or that type.
            documento.ContentType = string.IsNullOrWhiteSpace(dto.ContentType) ? "application/pdf" : dto.ContentType;
            documento.ArchivoId = archivoId;
            // Server local time; ObtenerDocumentosCliente orders by this value.
            documento.FechaDeSubida = DateTime.Now;

            await context.SaveChangesAsync();
            return ToClienteDocumentoDTO(documento);
        }

        /// <summary>
        /// Returns a stored document's bytes as a file. The row must match both route ids and the
        /// caller's company, and the stored file must carry the same InquilinoId, so a row pointing
        /// at another company's file still yields NotFound.
        /// </summary>
        [HttpGet("{clienteId}/Documentos/{documentoId}/Contenido")]
        public async Task<ActionResult> DescargarDocumento(Guid clienteId, Guid documentoId)
        {
            var usercontodo = await ObtenerUsuarioConInquilino();
            if (usercontodo?.Inquilino == null)
                return Unauthorized();

            var inquilinoId = usercontodo.Inquilino.InquilinoId;
            var documento = await context.ClienteDocumentos.FirstOrDefaultAsync(
                x => x.ClienteDocumentoId == documentoId && x.ClienteId == clienteId && x.InquilinoId == inquilinoId);
            if (documento == null)
                return NotFound();

            var archivo = ArchivosRepositorio.ObtenerArchivo(documento.ArchivoId);
            if (archivo == null || archivo.InquilinoId != inquilinoId || archivo.ArchivoEnBytes == null)
                return NotFound();

            // Falls back to a generic binary type, and to the stored file's own name, when the row
            // lacks them.
            var contentType = string.IsNullOrWhiteSpace(documento.ContentType)
                ? "application/octet-stream"
                : documento.ContentType;
            var nombreArchivo = string.IsNullOrWhiteSpace(documento.NombreArchivo)
                ? archivo.NombreArchivo
                : documento.NombreArchivo;
            return File(archivo.ArchivoEnBytes, contentType, nombreArchivo);
        }
        
        /// <summary>
        /// Returns the client with its addresses, contacts and document list, or NotFound when it
        /// is not in the caller's company; PutGet checks for that NotFound result.
        /// </summary>
        [HttpGet("{id}")]
        public async Task<ActionResult<ClientesDetallesDTO>> Get(Guid id)
        {
            var usercontodo = await ObtenerUsuarioConInquilino();
            if (usercontodo?.Inquilino == null)
                return Unauthorized();

            var inquilinoId = usercontodo.Inquilino.InquilinoId;
            var cliente = await context.Clientes
                .Include(x => x.Direccion)
                .Include(x => x.Contacto)
                .Where(x => x.ClienteId == id && x.InquilinoId == inquilinoId)
                .FirstOrDefaultAsync();
            if (cliente == null)
            {
                return NotFound();
            }

            var model = new ClientesDetallesDTO();
            model.Cliente = cliente;

            // Select(x => x).ToList() copies the loaded collections into new lists that hold the
            // same entity instances.
            model.Direccion = cliente.Direccion
                .Select(x => x)
                .ToList();

            model.Contacto = cliente.Contacto
                .Select(x => x)
                .ToList();
            model.Documentos = await ObtenerDocumentosCliente(id, inquilinoId);

            return model;
        }

        /// <summary>
        /// Builds the edit model by reusing Get(id) and its company check, passing a NotFound from
        /// it straight on.
        /// </summary>
        [HttpGet("Actualizar/{id}")]
        public async Task<ActionResult<ClienteActualizacionDTO>> PutGet(Guid id)
        {
            var modelActionResult = await Get(id);
            if (modelActionResult.Result is NotFoundResult)
            {
                return NotFound();
            }
            var model = modelActionResult.Value;

            var direccionesSeleccionadas = model.Direccion
                .Select(x => x.DireccionId)
                .ToList();

            var contactosSeleccionados = model.Contacto
                .Select(x => x.ContactoId)
                .ToList();

            ClienteActualizacionDTO clienteActualizacionDTO = new ClienteActualizacionDTO();
            clienteActualizacionDTO.Cliente = model.Cliente;
            clienteActualizacionDTO.Direccion = model.Direccion;
            clienteActualizacionDTO.Contacto = model.Contacto;



            return clienteActualizacionDTO;
        }

        /// <summary>
        /// Replaces a client and synchronises its addresses and contacts with the lists in the
        /// body: entries with an id are updated, entries without one are inserted, and stored
        /// entries missing from the body are deleted. Ids are checked against the client's current
        /// rows first, so the body cannot take over another client's address or contact. Everything
        /// goes in one SaveChangesAsync, so any early return leaves the database untouched.
        /// </summary>
        [HttpPut]
        public async Task<ActionResult> Put(Cliente cliente)
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);
            if (user == null)
                return BadRequest("Sesión inválida.");

            // Projects only the company id; a null result means the user has no company.
            var inquilinoId = await context.Users
                .Where(x => x.Id == user.Id && x.Inquilino != null)
                .Select(x => (Guid?)x.Inquilino.InquilinoId)
                .FirstOrDefaultAsync();
            if (!inquilinoId.HasValue)
                return BadRequest("El usuario no pertenece a una empresa.");

            // The client must exist in the caller's company; a client id from another company
            // gives NotFound.
            if (cliente == null || !await context.Clientes.AsNoTracking()
                .AnyAsync(x => x.ClienteId == cliente.ClienteId && x.InquilinoId == inquilinoId.Value))
                return NotFound();

            if (cliente.ClienteProveedor == ClienteProveedor.Cliente &&
                !Enum.IsDefined(typeof(ModalidadFacturacionCliente), cliente.ModalidadFacturacion))
            {
                return BadRequest("La política de facturación del cliente no es válida.");
            }

            // For SiempreFacturar the UsoCFDI concept must already be stored in the client's
            // settings, set through Post or GuardarAjuste, rather than coming in this body.
            if (cliente.ClienteProveedor == ClienteProveedor.Cliente &&
                cliente.ModalidadFacturacion == ModalidadFacturacionCliente.SiempreFacturar &&
                !await context.ConfiguracionAjustes.AsNoTracking().AnyAsync(x =>
                    x.ConfiguraciondelSistema.InquilinoId == inquilinoId.Value &&
                    x.ConfiguraciondelSistema.ClienteId == cliente.ClienteId &&
                    x.TipoConcepto == TipoDeConcepto.UsoCFDI))
            {
                return BadRequest("Seleccione el Uso CFDI predeterminado para un cliente que siempre factura.");
            }

            // Ids currently stored for this client; a body address whose id is not in this list is
            // refused, while one with a null id is a new address.
            var direccionesDelCliente = await context.Direcciones.AsNoTracking()
                .Where(x => x.Cliente.ClienteId == cliente.ClienteId)
                .Select(x => x.DireccionId)
                .ToListAsync();
            if (cliente.Direccion.Any(x => x.DireccionId != null && !direccionesDelCliente.Contains(x.DireccionId)))
                return BadRequest("La dirección no pertenece al cliente.");

            var contactosDelCliente = await context.Contactos.AsNoTracking()
                .Where(x => x.Cliente.ClienteId == cliente.ClienteId)
                .Select(x => x.ContactoId)
                .ToListAsync();
            if (cliente.Contacto.Any(x => x.ContactoId != null && !contactosDelCliente.Contains(x.ContactoId)))
                return BadRequest("El contacto no pertenece al cliente.");

            cliente.InquilinoId = inquilinoId.Value;
            // Marks every column of the client as modified, so the whole row is overwritten with
            // the body's values; InquilinoId was just set from the server side.
            context.Entry(cliente).State = EntityState.Modified;
            // An address with an id is updated in place, one without an id is inserted.
            foreach (var direccion in cliente.Direccion)
            {
                if (direccion.DireccionId != null)
                    context.Entry(direccion).State = EntityState.Modified;
                else
                    context.Entry(direccion).State = EntityState.Added;
            }
            List<Guid?> listadoDireccionesIds = cliente.Direccion.Select(x => x.DireccionId).ToList();
            // Stored addresses of this client whose id is absent from the body are deleted; e.g.
            // stored A, B and C with a body holding A and one new address deletes B and C.
            var DireccionAEliminar = await context.Direcciones.Where(x => !listadoDireccionesIds.Contains(x.DireccionId) && x.Cliente.ClienteId == cliente.ClienteId).ToListAsync();
            context.RemoveRange(DireccionAEliminar);

            context.Entry(cliente).State = EntityState.Modified;
            // Counted once over the whole list, so more than one principal contact rejects the
            // request on the first loop pass whichever branch it takes; nothing has been saved
            // yet, so the database stays unchanged.
            var contactoPrincipal = cliente.Contacto.Where(x => x.Contacto_Principal == true).ToList();
            foreach (var contacto in cliente.Contacto)
            {
                if (contacto.ContactoId != null)
                {
                    if (contactoPrincipal.Count > 1)
                    {
                       string mensaje= "No puede haber más de un contacto principal!!";
                        return BadRequest(mensaje);
                    }
                        context.Entry(contacto).State = EntityState.Modified;
                }
                else
                {
                    if (contactoPrincipal.Count > 1)
                    {
                        string mensaje = "No puede haber más de un contacto principal!!";
                        return BadRequest(mensaje);
                    }
                    context.Entry(contacto).State = EntityState.Added;
                }
            }
            List<Guid?> listadoContactoIds = cliente.Contacto.Select(x => x.ContactoId).ToList();
            // Same removal rule as for addresses: stored contacts absent from the body are
            // deleted.
            var ContactoAEliminar = await context.Contactos.Where(x => !listadoContactoIds.Contains(x.ContactoId) && x.Cliente.ClienteId == cliente.ClienteId).ToListAsync();
            context.RemoveRange(ContactoAEliminar);
            await context.SaveChangesAsync();
            return NoContent();
        }
        /// <summary>
        /// Returns null when the principal maps to no user; callers then also check Inquilino for
        /// null.
        /// </summary>
        private async Task<ApplicationUser?> ObtenerUsuarioConInquilino()
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);
            if (user == null)
                return null;

            return await context.Users
                .Where(x => x.Id == user.Id)
                .Include(x => x.Inquilino)
                .FirstOrDefaultAsync();
        }

        /// <summary>
        /// Ownership test run before reading or storing a client's documents and before deletion.
        /// </summary>
        private async Task<bool> ClientePerteneceAInquilino(Guid clienteId, Guid inquilinoId)
        {
            return await context.Clientes.AnyAsync(
                x => x.ClienteId == clienteId && x.InquilinoId == inquilinoId);
        }

        /// <summary>
        /// Projects to the DTO inside the query, so only metadata columns are read and the file
        /// bytes are never loaded.
        /// </summary>
        private async Task<List<ClienteDocumentoDTO>> ObtenerDocumentosCliente(Guid clienteId, Guid inquilinoId)
        {
            return await context.ClienteDocumentos
                .Where(x => x.InquilinoId == inquilinoId && x.ClienteId == clienteId)
                .OrderByDescending(x => x.FechaDeSubida)
                .Select(x => new ClienteDocumentoDTO
                {
                    ClienteDocumentoId = x.ClienteDocumentoId,
                    Tipo = x.Tipo,
                    FileName = x.NombreArchivo,
                    ContentType = x.ContentType,
                    FechaDeSubida = x.FechaDeSubida
                })
                .ToListAsync();
        }

        /// <summary>
        /// Returns the first validation message, or null when the upload is acceptable. A PDF is
        /// accepted if either the name ends in .pdf in any case or the declared type is
        /// application/pdf, so a file named x.txt sent as application/pdf passes.
        /// </summary>
        private static string? ValidarDocumentoCsf(CsfUploadDTO dto)
        {
            if (dto == null || dto.Content == null || dto.Content.Length == 0)
                return "Contenido vacio";

            if (dto.Content.Length > 10 * 1024 * 1024)
                return "El archivo excede 10 MB";

            var extension = Path.GetExtension(dto.FileName);
            var esPdf = string.Equals(extension, ".pdf", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(dto.ContentType, "application/pdf", StringComparison.OrdinalIgnoreCase);
            if (!esPdf)
                return "Debe subir un PDF de CSF.";

            return null;
        }

        /// <summary>
        /// Path.GetFileName keeps only the last path segment; an empty result becomes
        /// CSF_{clienteId}.pdf, and a name without a .pdf extension gets one appended, e.g.
        /// constancia becomes constancia.pdf while a.PDF is kept as is.
        /// </summary>
        private static string ObtenerNombreDocumentoCsf(string? fileName, Guid clienteId)
        {
            var nombre = Path.GetFileName(fileName);
            if (string.IsNullOrWhiteSpace(nombre))
                nombre = $"CSF_{clienteId}.pdf";

            if (!string.Equals(Path.GetExtension(nombre), ".pdf", StringComparison.OrdinalIgnoreCase))
                nombre += ".pdf";

            return nombre;
        }

        /// <summary>
        /// Same field mapping as the projection in ObtenerDocumentosCliente, applied to a single
        /// entity already in memory.
        /// </summary>
        private static ClienteDocumentoDTO ToClienteDocumentoDTO(ClienteDocumento documento)
        {
            return new ClienteDocumentoDTO
            {
                ClienteDocumentoId = documento.ClienteDocumentoId,
                Tipo = documento.Tipo,
                FileName = documento.NombreArchivo,
                ContentType = documento.ContentType,
                FechaDeSubida = documento.FechaDeSubida
            };
        }

        /// <summary>
        /// Deletes a client of the caller's company by key. A stub Cliente carrying only the id is
        /// attached and marked Deleted, so the row is removed without loading it first; what
        /// happens to dependent rows follows the model's delete rules.
        /// </summary>
        [HttpDelete("{id}")]
        public async Task<ActionResult> Delete(Guid id)
        {
            var usercontodo = await ObtenerUsuarioConInquilino();
            if (usercontodo?.Inquilino == null)
                return Unauthorized();

            var existe = await ClientePerteneceAInquilino(id, usercontodo.Inquilino.InquilinoId);
            if (!existe)
            {
                return NotFound();
            }
            context.Remove(new Cliente() { ClienteId = id });
            await context.SaveChangesAsync();
            return NoContent();
        }
    }
}
