/*
 * Serves printable PDF tickets, labels, payroll slips, return coupons and monthly invoice reports,
 * plus the shared ticket header settings and the signed-in user's client record. Report endpoints
 * load orders, people or coupons through Entity Framework, or invoice documents from MongoDB, and
 * pass them to the GenerarTickets builders, which return the PDF bytes. The ticket-header
 * endpoints all read and update the same TicketVenta row, selected by a Guid built inside each
 * method. Most GETs skip the class-level admin Bearer requirement through AllowAnonymous.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Server.Reportes;
using Brimezo.Shared.Models;
using Brimezo.Shared.Models.CFDI33;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.Configuraciones;
using Brimezo.Shared.Models.ConfigProducto;
using Brimezo.Shared.Models.Ordenes;
using Brimezo.Shared.Models.Reporteador;
using MongoDB.Driver;
using AutoMapper;

namespace Brimezo.Server.Controllers
{
	[Route("api/[controller]")]
	[ApiController, Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
	public class TicketController : ControllerBase
	{


		private readonly ApplicationDbContext context;
		private readonly UserManager<ApplicationUser> _userManager;
		private readonly IMapper mapper;
		/// <summary>
		/// Created with each controller instance, so every request gets its own Mongo context
		/// instead of an injected one.
		/// </summary>
		MongoDbContext db = new MongoDbContext();

		public TicketController(ApplicationDbContext context, UserManager<ApplicationUser> userManager, IMapper mapper)
		{

			this.context = context; _userManager = userManager;
			this.mapper = mapper;

		}
		[HttpGet("iframe/{id}/{tipo}")]
		[AllowAnonymous]
		public IActionResult Get(Guid id, TipoReporte tipo)
		{
			DateTime fechaI = DateTime.Parse("1/1/2021");
			DateTime fechaF = DateTime.Parse("31/1/2021");
			var Comprobantes = db.XMLs.Find(x => x.Emisor.Rfc == "ABCD000000XX0").ToList().Where(x => x.Fecha >= fechaI && x.Fecha <= fechaF.AddDays(1));
			var guid = new Guid();
			byte[] dataToPrint = new byte[] { };
			// Picks the shared header and footer row that Venta and Transaccion print on each
			// ticket.
			var ticket = context.TicketVenta.FirstOrDefault(x => x.TicketId == guid);
			List<Orden> ordenes;
			switch (tipo)
			{
				case TipoReporte.TicketVenta:
					// The two ThenInclude chains load both the cart back-reference and the product
					// for every article, so the builder can walk from order to cart items to
					// products.
					ordenes = context.Ordenes.Where(x => x.OrdenId == id).Include(x => x.Cliente).Include(x => x.Carrito.Articulos).ThenInclude(x => x.Carrito).Include(x => x.Carrito.Articulos).ThenInclude(x => x.Producto).ToList();
					dataToPrint = Reportes.GenerarTickets.Venta(ordenes, ticket);
					return File(dataToPrint, "application/pdf");
				// The 30x20 and 30x30 cases build identical data and call the same Etiqueta
				// builder.
				case TipoReporte.Etiqueta30_20:
					ordenes = context.Ordenes.Where(x => x.OrdenId == id).Include(x => x.Cliente).Include(x => x.Carrito.Articulos).ThenInclude(x => x.Carrito).Include(x => x.Carrito.Articulos).ThenInclude(x => x.Producto).ToList();
					dataToPrint = Reportes.GenerarTickets.Etiqueta(ordenes);
					return File(dataToPrint, "application/pdf");
				case TipoReporte.Etiqueta30_30:
					ordenes = context.Ordenes.Where(x => x.OrdenId == id).Include(x => x.Cliente).Include(x => x.Carrito.Articulos).ThenInclude(x => x.Carrito).Include(x => x.Carrito.Articulos).ThenInclude(x => x.Producto).ToList();
					dataToPrint = Reportes.GenerarTickets.Etiqueta(ordenes);
					return File(dataToPrint, "application/pdf");
				case TipoReporte.TransaccionAlmacen:
					ordenes = context.Ordenes.Where(x => x.OrdenId == id).Include(x => x.Cliente).Include(x => x.Carrito.Articulos).ThenInclude(x => x.Carrito).Include(x => x.Carrito.Articulos).ThenInclude(x => x.Producto).ToList();
					dataToPrint = Reportes.GenerarTickets.Transaccion(ordenes, ticket);
					return File(dataToPrint, "application/pdf");
				case TipoReporte.TicketNomina:
					var Persona = context.Personas.Where(x => x.PersonaId == id).FirstOrDefault();
					dataToPrint = Reportes.GenerarTickets.Nomina(Persona);
					return File(dataToPrint, "application/pdf");
			}
			// Returned for any TipoReporte value that has no case above.
			return NotFound("Este caso no esta en el switch");
		}
		[HttpGet("RepMes/{rfc}/{tipo}/{titulo}")]
		[AllowAnonymous]
		public IActionResult Get(string rfc, TipoReporte tipo, string titulo)
		{
			DateTime fechaI;
			DateTime fechaF;
			// Covers the previous calendar month as a half-open range. A call during March gives
			// fechaI = 1 February and fechaF = 1 March, and a call in January steps back into
			// December of the prior year.
			DateTime DtNow = DateTime.Now;
			DtNow = DtNow.AddMonths(-1);
			fechaI = new DateTime(DtNow.Year, DtNow.Month, 1);
			fechaF = fechaI.AddMonths(1);
			// Only the RFC filter runs in MongoDB. The date range is applied in memory after
			// ToList pulls every document for that issuer.
			var Comprobantes = db.XMLs.Find(x => x.Emisor.Rfc == rfc).ToList().Where(x => x.Fecha >= fechaI && x.Fecha < fechaF);
			var guid = new Guid();
			byte[] dataToPrint = new byte[] { };
			dataToPrint = Reportes.GenerarTickets.repMes(Comprobantes.ToList(), titulo);
			return File(dataToPrint, "application/pdf");
		}
		[HttpGet("TicketDevolucion/{DevId}")]
		[AllowAnonymous]
		public IActionResult GetTicketDev(Guid DevId)
		{
			var CupondeDevolucion = context.CupondeDevolucion.Include(x => x.Orden).Include(x => x.Cliente).Where(x => x.CupondeDevolucionId == DevId).FirstOrDefault();
			var guid = new Guid();
			byte[] dataToPrint = new byte[] { };
			// A missing coupon gives 404 before the builder is reached.
			if (CupondeDevolucion == null)
			{
				return NotFound();
			}

			dataToPrint = Reportes.GenerarTickets.TicketDevolucion(CupondeDevolucion);
			return File(dataToPrint, "application/pdf");
		}
		// GET: api/Ticket
		[HttpGet]
		[AllowAnonymous]
		public async Task<ActionResult<TicketVenta>> Get()
		{
			var guid = new Guid();
			// Returns the same fixed-key row that the ticket reports print and that Put updates.
			return await context.TicketVenta.FirstOrDefaultAsync(x => x.TicketId == guid);
		}

		// Put: api/Ticket
		[HttpPut]
		public async Task<ActionResult> Put(TicketVenta ticket)
		{
			var guid = new Guid();
			var existingTicket = await context.TicketVenta.Where(x => x.TicketId == guid).FirstOrDefaultAsync();
			if (existingTicket == null)
			{
				return NotFound();
			}

			// Only these three fields are copied. Other values in the request body are ignored,
			// and the tracked entity is saved as it is.
			existingTicket.Encabezado = ticket.Encabezado;
			existingTicket.Atendio = ticket.Atendio;
			existingTicket.Pie = ticket.Pie;
			await context.SaveChangesAsync();
			return NoContent();
		}

		[Route("RfcCliente")]
		[HttpGet]
		public async Task<ActionResult<Cliente>> GetCliente()
		{
			// Admin-only. It resolves the caller from the bearer principal, then reloads the user
			// with the Cliente and Inquilino navigations.
			var usuarioActual = await _userManager.GetUserAsync(HttpContext.User);
			ApplicationUser? usercontodo = context.Users.Where(x => x.Id == usuarioActual.Id).Include(x => x.Cliente).Include(x => x.Inquilino).FirstOrDefault();
			// Fetches the full Cliente row by the id found on the user's linked client.
			return context.Clientes.Where(x => x.ClienteId == usercontodo.Cliente.ClienteId).FirstOrDefault();
		}
	}
}
