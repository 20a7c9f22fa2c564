/*
 * Exposes an admin-only web API for contracts, their generated instalments and the orders that
 * bill those instalments, all scoped to the caller's company. Almost every action first resolves
 * the signed-in user through the identity UserManager and reloads that user with Inquilino, so the
 * company id can filter reads and be stamped on writes. Creating a contract computes and stores
 * its whole instalment schedule in one save. The later order endpoints let a client's instalments
 * be gathered into a cart and saved as an order with a folio from IFolioService. The order
 * endpoints then list, detail and filter those orders.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Brimezo.Server.Contexts;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.Ordenes;
using Brimezo.Server.Helpers;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using Brimezo.Server.Services.Folios;
using Brimezo.Shared.Models.Configuraciones;

namespace Brimezo.Server.Controllers.ControladoresOrden
{
    /// <summary>
    /// Routed at api/Contrato; the attributes apply to every action, so each one needs a Bearer
    /// token whose user has the admin role.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    [Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
    public class ContratoController : ControllerBase
    {
        /// <summary>
        /// EF Core context used for every read and write; each action saves its own changes, and no
        /// transaction spans more than one SaveChanges call.
        /// </summary>
        private readonly ApplicationDbContext context;

        /// <summary>
        /// Maps the request's claims principal to an ApplicationUser, whose Id is then used to
        /// reload the user with its Inquilino.
        /// </summary>
        private readonly UserManager<ApplicationUser> _userManager;

        /// <summary>
        /// Hands out the next order folio for a company and concept type; only the
        /// ParcialidadesOrden post uses it.
        /// </summary>
        private readonly IFolioService folios;

        public ContratoController(ApplicationDbContext context,
            
            UserManager<ApplicationUser> userManager,
            IFolioService folios)
        {
            this.context = context;
            _userManager = userManager;
            this.folios = folios;
        }

        /// <summary>
        /// Creates a contract plus one ContratoenParcialidades row per instalment. The contract's
        /// company is taken from the caller, and the client is referenced only by id.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult<Guid>> Post(Contrato contrato)
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);
            var usercontodo = context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefault();
            // The company comes from the caller's user, never from the request body.
            contrato.InquilinoId = usercontodo.Inquilino.InquilinoId;
            contrato.Activo = true;
            contrato.ClienteId = contrato.Cliente.ClienteId;
            // Only the key is kept; clearing the navigation stops Add(contrato) from also tracking
            // the posted client object as a new row.
            contrato.Cliente = null;
            contrato.ContratoId= Guid.NewGuid();

            var texto = "";
            var textocontrato = "";
            var dividirPago = 0.0m;
            var montoRedondeado = 0.0m;
            var dividir = 0.0m;
            var cantidadcontratoaProgramar = 0.0m;
            var MontoTotalIVAredondeado = 0.0m;
            var MontoTotalIVApartes = 0.0m;
            var redondeo2 = 0.0m;
            var acumldo1 = 0.0m;
            var acumldo2 = 0.0m;
            var subtotal = 0.0m;
            var IVAprimero = 0.0m;
            var sumadelosdecimales = 0.0m;
            var totaliva = 0.0m;
            var Comentario = "";
            var fechaSumar = DateTime.Now;
            List<ContratoenParcialidades> listadeparcialidades = new List<ContratoenParcialidades>();
            // Mensualidad receives per-month amounts and scales them to a total; any other type
            // receives totals and divides them by the posted Cantidad_Parcialidades. A count of
            // zero makes the decimal division throw.
            if (contrato.TipodeContrato == TipodeContrato.Mensualidad)
            {
                texto = "mensualidad #";
                textocontrato = "Mensualidades del contrato:";
                var diavenciemiento = 25;
                //calcular la cantidad de parcialidades
                var cantidadParcialidades = (decimal)diavenciemiento - contrato.PrimerDia_de_Corte.Value.Month;
                contrato.Cantidad_Parcialidades = (int)cantidadParcialidades;

                //calcular el monto con inmpuestos
                var montoConIVA = contrato.Importe_con_Impuesto * contrato.Cantidad_Parcialidades;
                contrato.Importe_con_Impuesto = montoConIVA;
                dividirPago = contrato.Importe_con_Impuesto / contrato.Cantidad_Parcialidades;
                montoRedondeado = Math.Round(dividirPago, 2);

                //calcular el monto sin impuestos
                var montosinIVA = contrato.Importe * contrato.Cantidad_Parcialidades;
                contrato.Importe = montosinIVA;
                contrato.Importe_SinImpuesto = montosinIVA;
                dividir = contrato.Importe / contrato.Cantidad_Parcialidades;
                cantidadcontratoaProgramar = Math.Round(dividir, 2);
            }
            else
            {
                //calcular el monto con inmpuestos
                dividirPago = contrato.Importe_con_Impuesto / contrato.Cantidad_Parcialidades;
                montoRedondeado = Math.Round(dividirPago, 2);

                //calcular el monto sin impuestos
                dividir = contrato.Importe / contrato.Cantidad_Parcialidades;
                cantidadcontratoaProgramar = Math.Round(dividir, 2);
            }
             
            var subtotalajustado = 0.0m;
            var ComentariosdeAjuste = false;

            // Instalments are numbered from 1. Two running totals keep the rounded amounts summing
            // to the exact totals: one for the taxed amount and one for the pre-tax subtotal.
            for (int i = 1; i <= contrato.Cantidad_Parcialidades; i++)
            {
                // MontoTotalIVApartes is the exact taxed total through instalment i, and
                // MontoTotalIVAredondeado sums the rounded amounts. IVAprimero is therefore the
                // rounded sum of instalments 1..i-1, and redondeo2 is what instalment i must be
                // for the rounded sum to match the exact total. For 100 in 3 parts, at i = 3:
                // 99.99 rounded so far, 66.66 before this one, so redondeo2 = 33.34.
                MontoTotalIVApartes += dividirPago;
                MontoTotalIVAredondeado += montoRedondeado;
                IVAprimero = MontoTotalIVAredondeado - montoRedondeado;
                totaliva = MontoTotalIVApartes - IVAprimero;
                redondeo2 = Math.Round(totaliva, 2);

                // acumldo1 is the exact pre-tax running total, and subtotal is that total rounded
                // to cents.
                acumldo1 += dividir;
                subtotal= Math.Round(acumldo1, 2);

                // Order matters: acumldo2 adds the previous iteration's adjusted subtotal before
                // it is recomputed, so it holds the sum of instalments 1..i-1. For 100 in 3 parts
                // the adjusted subtotals come out 33.33, 33.34, 33.33, summing to exactly 100.00.
                acumldo2 += subtotalajustado;
                subtotalajustado = subtotal - acumldo2;

                //fecha de cargo aumentados cada mes
                fechaSumar = contrato.Inicio_del_Contrato.Value.AddDays(i);
                fechaSumar = fechaSumar.AddMonths(i);
                fechaSumar = fechaSumar.AddDays(-i);


                // Only the Parcialidades type swaps its last rounded amount for redondeo2 and
                // flags the adjustment. Mensualidad sets its labels before the loop; for any other
                // type, the name suffix and description prefix stay empty.
                if (contrato.TipodeContrato == TipodeContrato.Parcialidades)
                {
                    texto = "parcialidad #";
                    textocontrato = "Parcialidades del contrato:";
                    if (i == contrato.Cantidad_Parcialidades)
                    {
                        // This happens on the final iteration, so the changed montoRedondeado
                        // affects only the last instalment.
                        montoRedondeado = redondeo2;
                        ComentariosdeAjuste = true;
                        Comentario = "Se realizo un ajuste para cuadrar las cantidades";
                    }
                }

                // The stored tax is the rounded taxed amount minus the adjusted pre-tax subtotal
                // for the same instalment.
                sumadelosdecimales = montoRedondeado - subtotalajustado;

                var parcialidades = new ContratoenParcialidades()
                {
                    ContratoenParcialidadesId = Guid.NewGuid(),
                    ContratoId = contrato.ContratoId,
                    InquilinoId = usercontodo.Inquilino.InquilinoId,
                    Nombre = contrato.Nombre + " " + texto + i.ToString(),
                    Descripcion = textocontrato + " " + contrato.Nombre,
                    Numero_Parcialidad = i,
                    PagoEsperado = dividirPago,//con iva
                    PagoEsperadoRedondeado = montoRedondeado,//con iva redondeado
                    Subtotal_virtual = dividir,//sin iva
                    Acumulado_virtual_subtotal = acumldo1,//sin iva
                    Acumulado_virtual_subtotal_redondeado = subtotal,//sin iva redondeado 
                    Acumulado_subtotal_real = acumldo2,//sin iva
                    Subtotal_ajustado = subtotalajustado,//sin iva ajsutado
                    IVA = sumadelosdecimales,
                    Ajuste_CuadrarCantidades = ComentariosdeAjuste,
                    ComentariosdeAjuste = Comentario,
                    FechadeCargo = fechaSumar
                };
                // Each instalment is added to the context and also attached to the contract
                // collection. Both paths track the same objects, so the single SaveChanges below
                // inserts the contract and all its instalments together.
                context.ContratoenParcialidades.Add(parcialidades);
                listadeparcialidades.Add(parcialidades);
            }
            contrato.ContratoenParcialidades=listadeparcialidades;

            context.Add(contrato);
            context.SaveChanges();

            return contrato.ContratoId;
        }

        /// <summary>
        /// Pages through the caller's company's contracts, including each one's client. The
        /// pagination helper receives the full filtered query and page size before Paginar cuts the
        /// requested page.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult<List<Contrato>>> Get([FromQuery] PaginacionDTO paginacion)
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);
            var usercontodo = context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefault();
            var queryable = context.Contratos.Where(x => x.InquilinoId == usercontodo.Inquilino.InquilinoId).Include(x => x.Cliente).AsQueryable();
            await HttpContext.InsertarParametrosPaginacionEnRespuesta(queryable, paginacion.CantidadRegistros);
            return await queryable.Paginar(paginacion).ToListAsync();
        }


        /// <summary>
        /// Returns one contract with its client and instalments, or an empty result when the id
        /// belongs to another company or does not exist.
        /// </summary>
        [HttpGet("{id}")]
        public async Task<ActionResult<Contrato>> Get(Guid id)
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);
            var usercontodo = context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefault();
            return await context.Contratos.Include(x => x.Cliente).Include(x => x.ContratoenParcialidades).FirstOrDefaultAsync(x => x.ContratoId == id && x.InquilinoId == usercontodo.Inquilino.InquilinoId);
        }

        /// <summary>
        /// Replaces a contract only if its id already exists under the caller's company.
        /// </summary>
        [HttpPut]
        public async Task<ActionResult> Put(Contrato contrato)
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);
            var usercontodo = context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefault();
            var existe = await context.Contratos.AnyAsync(x => x.ContratoId == contrato.ContratoId && x.InquilinoId == usercontodo.Inquilino.InquilinoId);
            if (!existe)
            {
                return NotFound();
            }
            contrato.InquilinoId = usercontodo.Inquilino.InquilinoId;
            // Attaching as Modified marks every scalar property changed, so all columns are
            // overwritten from the body; InquilinoId is forced to the caller's company first.
            context.Attach(contrato).State = EntityState.Modified;
            await context.SaveChangesAsync();
            return NoContent();
        }

        /// <summary>
        /// Deletes by key after checking company ownership. The stub entity carries only the id, so
        /// EF issues the delete without loading the row.
        /// </summary>
        [HttpDelete("{id}")]
        public async Task<ActionResult> Delete(Guid id)
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);
            var usercontodo = context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefault();
            var existe = await context.Contratos.AnyAsync(x => x.ContratoId == id && x.InquilinoId == usercontodo.Inquilino.InquilinoId);
            if (!existe)
            {
                return NotFound();
            }
            context.Remove(new Contrato { ContratoId = id });
            await context.SaveChangesAsync();
            return NoContent();
        }

        /// <summary>
        /// Lists the caller's contracts that are not yet linked to order id through ContratoOrden,
        /// for use when reconciling that order.
        /// </summary>
        [Route("Contratosparaconciliar/{id}")]
        [HttpGet]
        public async Task<ActionResult<List<Contrato>>> GetContratosparaConciliar(Guid id)
        {
            // The link rows here are filtered only by order id; the company filter is applied to
            // the final list below.
            var contratosOrden = context.ContratoOrden.Include(x => x.Contrato).Include(x => x.Orden).Where(x => x.OrdenId == id).ToList();

            var ListaContratosConciliadosalaOrden = new List<Contrato>();
            foreach (var item in contratosOrden)
            {

                // One query per link row fetches the linked contract so its id can be excluded.
                var contratos = context.Contratos.Where(x => x.ContratoId == item.ContratoId).FirstOrDefault();

                ListaContratosConciliadosalaOrden.Add(contratos);

            }

            var user = await _userManager.GetUserAsync(HttpContext.User);
            var usercontodo = context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefault();
            var ListaContratos = context.Contratos.Where(x => x.InquilinoId == usercontodo.Inquilino.InquilinoId).ToList();

            // Set difference done in memory: a contract is kept when no linked contract shares its
            // ContratoId.
            return ListaContratos.Where(p => ListaContratosConciliadosalaOrden.Any(p2 => p2.ContratoId == p.ContratoId) == false).ToList();
        }

        /// <summary>
        /// Returns the contracts linked to an order, paged in memory. The caller's company is
        /// checked through the link's contract.
        /// </summary>
        [Route("ContratoOrden/{id}")]
        [HttpGet]
        public async Task<ActionResult<PaginadorGenerico<Contrato>>> GetGetContratoOrden(Guid id, int pagina, int registros_por_pagina = 10)
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);
            var usercontodo = context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefault();
            var contratosOrden = context.ContratoOrden.Include(x => x.Contrato).Include(x => x.Orden).Where(x => x.OrdenId == id && x.Contrato.InquilinoId == usercontodo.Inquilino.InquilinoId).ToList();

            var ListaContratos = new List<Contrato>();
            foreach (var item in contratosOrden)
            {
               
                var contratos = context.Contratos.Where(x => x.ContratoId == item.ContratoId).FirstOrDefault();

                ListaContratos.Add(contratos);
               
            }

            int totalRegistros = 0;
            int totalPaginas = 0;

            totalRegistros = ListaContratos.Count();

            // The page is cut after all linked contracts are loaded. Page 3 with 10 per page skips
            // 20 and takes up to 10.
            ListaContratos = ListaContratos
                .Skip((pagina - 1) * registros_por_pagina)
                .Take(registros_por_pagina)
                .ToList();

            // Pages are rounded up; 23 records at 10 per page gives 3 pages.
            totalPaginas = (int)Math.Ceiling((double)totalRegistros / registros_por_pagina);

            return new PaginadorGenerico<Contrato>
            {
                RegistrosPorPagina = registros_por_pagina,
                TotalRegistros = totalRegistros,
                TotalPaginas = totalPaginas,
                PaginaActual = pagina,
                Resultado = ListaContratos
            };
        }

        /// <summary>
        /// Same paged listing as Get, narrowed to contracts of client id.
        /// </summary>
        [Route("FiltroContrato/{id}")]
        [HttpGet]
        public async Task<ActionResult<List<Contrato>>> GetFiltroContrato([FromQuery] PaginacionDTO paginacion, Guid id)
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);
            var usercontodo = context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefault();
            var queryable = context.Contratos.Where(x => x.InquilinoId == usercontodo.Inquilino.InquilinoId && x.ClienteId == id).Include(x => x.Cliente).AsQueryable();
            await HttpContext.InsertarParametrosPaginacionEnRespuesta(queryable, paginacion.CantidadRegistros);
            return await queryable.Paginar(paginacion).ToListAsync();
        }

        /// <summary>
        /// Adds a single instalment to an existing contract of the caller's company; the instalment
        /// is stamped with the caller's company before the ownership check.
        /// </summary>
        [Route("Parcialidad")]
        [HttpPost]
        public async Task<ActionResult<Guid>> Post(ContratoenParcialidades parcialidad)
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);
            var usercontodo = context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefault();
            parcialidad.InquilinoId = usercontodo.Inquilino.InquilinoId;
            var existeContrato = await context.Contratos.AnyAsync(x => x.ContratoId == parcialidad.ContratoId && x.InquilinoId == usercontodo.Inquilino.InquilinoId);
            if (!existeContrato)
            {
                return NotFound();
            }

            context.Add(parcialidad);
            context.SaveChanges();

            return parcialidad.ContratoenParcialidadesId;
        }

        /// <summary>
        /// Case-insensitive substring search over instalment names within the caller's company; a
        /// blank term returns an empty list without querying instalments.
        /// </summary>
        [HttpGet("buscar/{textoBusqueda}")]
        public async Task<ActionResult<List<ContratoenParcialidades>>> Get(string textoBusqueda)
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);
            var usercontodo = context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefault();
            if (string.IsNullOrWhiteSpace(textoBusqueda))
            {
                return new List<ContratoenParcialidades>();
            }

            // Both the term and each Nombre are lowercased, so the match ignores case on either
            // side.
            textoBusqueda = textoBusqueda.ToLower();

            return await context.ContratoenParcialidades
                .Where(x => x.InquilinoId == usercontodo.Inquilino.InquilinoId)
                .Where(x => x.Nombre.ToLower().Contains(textoBusqueda))
                .ToListAsync();
        }

        /// <summary>
        /// Removes one instalment by key after confirming it belongs to the caller's company, using
        /// a key-only stub like Delete.
        /// </summary>
        [Route("ContratoParcialidadRemove/{id}")]
        [HttpDelete]
        public async Task<ActionResult> DeleteParcialidades(Guid id)
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);
            var usercontodo = context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefault();
            var existe = await context.ContratoenParcialidades.AnyAsync(x => x.ContratoenParcialidadesId == id && x.InquilinoId == usercontodo.Inquilino.InquilinoId);
            if (!existe)
            {
                return NotFound();
            }
            context.Remove(new ContratoenParcialidades { ContratoenParcialidadesId = id });
            await context.SaveChangesAsync();
            return NoContent();
        }

        /// <summary>
        /// Pages through all the company's instalments with their contract, ordered by instalment
        /// number across contracts.
        /// </summary>
        [Route("ObtenerParcialidades")]
        [HttpGet]
        public async Task<ActionResult<List<ContratoenParcialidades>>> GetParcialidades([FromQuery] PaginacionDTO paginacion)
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);
            var usercontodo = context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefault();
            var queryable = context.ContratoenParcialidades.Where(x => x.InquilinoId == usercontodo.Inquilino.InquilinoId ).Include(x=>x.Contrato).OrderBy(x =>x.Numero_Parcialidad).AsQueryable();
            await HttpContext.InsertarParametrosPaginacionEnRespuesta(queryable, paginacion.CantidadRegistros);
            return await queryable.Paginar(paginacion).ToListAsync();
        }

        /// <summary>
        /// Returns one instalment of the caller's company, or an empty result when none matches.
        /// </summary>
        [Route("ObtenerunaParcialidad/{id}")]
        [HttpGet]
        public async Task<ActionResult<ContratoenParcialidades>> GetParcialidad(Guid id)
        {
           

            var user = await _userManager.GetUserAsync(HttpContext.User);
            var usercontodo = context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefault();
            return await context.ContratoenParcialidades.FirstOrDefaultAsync(x => x.ContratoenParcialidadesId == id && x.InquilinoId == usercontodo.Inquilino.InquilinoId);

        }

        /// <summary>
        /// Overwrites an instalment only when both the instalment and the contract it names belong
        /// to the caller's company.
        /// </summary>
        [Route("EditarParcialidad")]
        [HttpPut]
        public async Task<ActionResult> Put(ContratoenParcialidades contrato)
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);
            var usercontodo = context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefault();
            // The && short-circuits, so the contract lookup runs only when the instalment check
            // passes.
            var existe = await context.ContratoenParcialidades.AnyAsync(x => x.ContratoenParcialidadesId == contrato.ContratoenParcialidadesId && x.InquilinoId == usercontodo.Inquilino.InquilinoId)
                && await context.Contratos.AnyAsync(x => x.ContratoId == contrato.ContratoId && x.InquilinoId == usercontodo.Inquilino.InquilinoId);
            if (!existe)
            {
                return NotFound();
            }
            contrato.InquilinoId = usercontodo.Inquilino.InquilinoId;
            context.Attach(contrato).State = EntityState.Modified;
            await context.SaveChangesAsync();
            return NoContent();
        }

        /// <summary>
        /// Collects the instalments of every contract the caller's company holds for one client,
        /// ordered by instalment number, so they can be picked for an order.
        /// </summary>
        [Route("ParcialidadesparaOrden/{clienteid}")]
        [HttpGet]
        public async Task<ActionResult<List<ContratoenParcialidades>>> GetParcialidadparaOrden(Guid clienteid)
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);
            var usercontodo = context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefault();
            var ContratosdelCliente= context.Contratos.Include(x=>x.Cliente).Where(x=>x.ClienteId==clienteid && x.InquilinoId == usercontodo.Inquilino.InquilinoId).ToList();

            List<Guid> listaGuidcontratos = new List<Guid>();

            List<ContratoenParcialidades> listaParcialidad = new List<ContratoenParcialidades>();

            foreach (var item in ContratosdelCliente)
            {
                listaGuidcontratos.Add(item.ContratoId);


                // The query reruns on each pass with a growing id list, and each result replaces
                // the last; after the final pass it covers all the client's contracts. With no
                // contracts, the empty list is returned.
                listaParcialidad= context.ContratoenParcialidades.Include(x => x.Contrato).Where(x => listaGuidcontratos.Contains(x.ContratoId)).OrderBy(x => x.Numero_Parcialidad).ToList();
            }

            return listaParcialidad;
        }

        /// <summary>
        /// Saves an order for contract instalments. It checks in turn the session, the company, the
        /// folio configuration and the payment method, then stores the cart lines and the order,
        /// and returns the new order id as text.
        /// </summary>
        [Route("ParcialidadesOrden")]
        [HttpPost]
        public async Task<ActionResult<string>> Post(OrdenParaContrato contrato)
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);
            if (user == null)
            {
                return BadRequest("Sesión inválida, favor de iniciar sesión de nuevo");
            }

            var userconinquilino = context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefault();
            if (userconinquilino.Inquilino == null)
            {
                return BadRequest("Este usuario no pertenece a ninguna Empresa");
            }
            contrato.InquilinoId = userconinquilino.Inquilino.InquilinoId;

            // The folio is requested before the payment method is checked; a null result means no
            // FolioContrato concept is configured for the company.
            var folio = await folios.SiguienteDesdeConceptoAsync(contrato.InquilinoId, TipoDeConcepto.FolioContrato);
            if (folio == null)
            {
                return BadRequest("No está configurado el folio de contratos (Conceptos)");
            }
            contrato.FolioOrdenParaContrato = folio.Value;

            // Client and payment method are reduced to their ids, and the navigation objects are
            // cleared so Add does not also track them as new rows.
            contrato.ClienteId = contrato.Cliente.ClienteId;
            contrato.Cliente=null;

            if (contrato.MetododePago != null)
            {
                contrato.MetododePagoId = contrato.MetododePago.MetododePagoId;
                contrato.MetododePago = null;
            }
            else
            {
                return BadRequest("El metódo de pago es requerido");
            }

            // Each cart line keeps only the id of the instalment it refers to and is saved on its
            // own, one SaveChanges per line, before the order itself is added.
            foreach(var item in contrato.CarritoContrato.Parcialidades)
            {
                item.ContratoenParcialidadesId = item.ContratoenParcialidades.ContratoenParcialidadesId;
                item.ContratoenParcialidades = null;

                context.ParcialidadesCarrito.Add(item);
                context.SaveChanges();
            }

            context.Add(contrato);
            context.SaveChanges();

            return contrato.OrdenParaContratoId.ToString();
        }

        /// <summary>
        /// Returns the folio number of one of the company's contract orders.
        /// </summary>
        [HttpGet("Folio/{id}")]
        public async Task<ActionResult<int>> GetFolio(Guid id)
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);
            var usercontodo = context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefault();
            var ordenContrato= context.OrdenParaContrato.Where(x => x.OrdenParaContratoId == id && x.InquilinoId == usercontodo.Inquilino.InquilinoId).FirstOrDefault(); ;

            return ordenContrato.FolioOrdenParaContrato;

        }

        /// <summary>
        /// Pages through the company's contract orders with client, payment method, payments and
        /// cart lines, highest folio first.
        /// </summary>
        [Route("ListaOrdenContrato")]
        [HttpGet]
        public async Task<ActionResult<List<OrdenParaContrato>>> GetOrdenes([FromQuery] PaginacionDTO paginacion)
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);
            var usercontodo = context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefault();
            var queryable = context.OrdenParaContrato
                .Where(x=>x.InquilinoId==usercontodo.Inquilino.InquilinoId)
                .Include(x => x.Cliente)
                .Include(x => x.MetododePago)
                .Include(x => x.ListaDePagos)
                .Include(x => x.CarritoContrato)
                .ThenInclude(x => x.Parcialidades)
                .AsQueryable();

            await HttpContext.InsertarParametrosPaginacionEnRespuesta(queryable, paginacion.CantidadRegistros);
            return await queryable.OrderByDescending(x => x.FolioOrdenParaContrato).Paginar(paginacion).ToListAsync();
        }

        /// <summary>
        /// Loads one order with its full graph. ListaDePagos is included twice so that both
        /// CuentasBancarias and DetalledePagos are reached through Pago.
        /// </summary>
        [Route("OrdenContratoDetalle/{id}")]
        [HttpGet]
        public async Task<ActionResult<OrdenParaContrato>> GetOrdenContratoDetalle(Guid id)
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);
            var usercontodo = context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefault();
            var ordenContrato = await context.OrdenParaContrato
                .Where(x => x.OrdenParaContratoId == id && x.InquilinoId == usercontodo.Inquilino.InquilinoId)
                .Include(x => x.Cliente)
                .Include(x => x.MetododePago)
                .Include(x => x.ListaDePagos)
                .ThenInclude(x=>x.Pago)
                .ThenInclude(x=>x.CuentasBancarias)
                .Include(x => x.ListaDePagos)
                .ThenInclude(x=>x.Pago)
                .ThenInclude(x=>x.DetalledePagos)
                .Include(x => x.CarritoContrato)
                .ThenInclude(x => x.Parcialidades)
                .ThenInclude(x => x.ContratoenParcialidades)
                .FirstOrDefaultAsync();

            if (ordenContrato == null)
            {
                return NotFound();
            }
            // Cart lines are sorted in memory by ParcialidadesCarritoId before returning, since
            // the Include chain does not set the collection's order.
            ordenContrato.CarritoContrato.Parcialidades = ordenContrato.CarritoContrato.Parcialidades.OrderBy(x => x.ParcialidadesCarritoId).ToList();

            return ordenContrato;
        }

        /// <summary>
        /// Returns one client's contract orders in the caller's company whose OrdenPagada is false.
        /// </summary>
        [Route("OrdenesSinPago/{ClienteId}")]
        [HttpGet]
        public async Task<ActionResult<List<OrdenParaContrato>>> GetPendientePagos(Guid ClienteId)
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);
            var usercontodo = context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefault();
            // Orders are fully loaded with payments and cart before the OrdenPagada filter, so
            // that filter runs in memory on the loaded objects.
            var ordenes = context.OrdenParaContrato
                .Where(x => x.ClienteId == ClienteId && x.InquilinoId == usercontodo.Inquilino.InquilinoId)
                .Include(x => x.Cliente)
                .Include(x => x.ListaDePagos)
                .ThenInclude(x => x.Pago)
                .ThenInclude(x => x.DetalledePagos)
                .Include(x => x.CarritoContrato)
                .ThenInclude(x => x.Parcialidades)
                .ToList()
                .Where(x=>x.OrdenPagada==false)
                .ToList();

            if (ordenes == null)
            {
                return NotFound();
            }

            return ordenes;
        }

    }
}
