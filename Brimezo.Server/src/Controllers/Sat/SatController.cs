/*
 * Serves the tax authority's read-only invoicing catalogues from the shared database context. Each
 * action reads one table, optionally filtered, and returns the rows as JSON. Product and service
 * codes can be browsed in three steps: list the divisions, pick a division to get its groups, then
 * pick a group to get its codes. Two text searches cover product codes and units, returning every
 * match for terms longer than three characters and only the first five otherwise.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Shared.Models.Sat;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Brimezo.Shared.Models.Nomina;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Brimezo.Server.Controllers.Sat
{
    /// <summary>
    /// Every action is reached under api/Sat and needs a bearer token whose user has the admin
    /// role.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]

	[Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
	public class SatController : ControllerBase
    {
        /// <summary>
        /// Each request gets its own context, and the actions here only read from it.
        /// </summary>
        private readonly ApplicationDbContext context;
        private readonly UserManager<ApplicationUser> _userManager;

        public SatController(ApplicationDbContext context, UserManager<ApplicationUser> userManager)
        {
            this.context = context;
            _userManager = userManager;
        }


        /// <summary>
        /// Returns the whole payment method table with no filter or ordering, so an empty table
        /// gives an empty list.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult<List<MetododePago>>> Get()
        {

            return await context.MetodosdePago.ToListAsync();
        }

        [HttpGet]
        [Route("Formadepago")]
        public async Task<ActionResult<List<FormadePago>>> GetForma()
        {
            return await context.FormasdePago.ToListAsync();
        }

        [HttpGet]
        [Route("RegimenFiscal")]
        public async Task<ActionResult<List<RegimenFiscal>>> GetRegimen()
        {
            return await context.RegimenFiscal.ToListAsync();
        }

        [HttpGet]
        [Route("FrecuenciaPago")]
        public async Task<ActionResult<List<FrecuenciaPago>>> GetFrecuencia()
        {
            return await context.FrecuenciaPagos.ToListAsync();
        }

        [HttpGet]
        [Route("usodecfdi")]
        public async Task<ActionResult<List<UsodeCfdi>>> GetCfdi()
        {
            return await context.UsodeCfdis.ToListAsync();
        }

        [HttpGet]
        [Route("cfdidevoluciones")]
        public async Task<ActionResult<List<UsodeCfdi>>> Getcfdidevoluciones()
        {
            // Keeps only the use code G02, so the list has at most the rows with that exact key
            // and is empty if there are none.
            return await context.UsodeCfdis.Where(x=>x.ClaveUsoCfdi=="G02").ToListAsync();
        }

		[HttpGet]
		[Route("Moneda")]
		public async Task<ActionResult<List<Moneda>>> GetMoneda()
		{
			// Restricts currencies to the two names MXN and USD by exact match, so any other
			// currency in the table is never returned.
			return await context.Moneda.Where(x=>x.NombreMoneda=="MXN" ||x.NombreMoneda=="USD").ToListAsync();
		}

		[HttpGet]
        [Route("claveprodserv")]
        public async Task<ActionResult<List<Claveprodserv>>> Getclaveprodserv()
        {
            // Builds one object per division with only Division set; for example, rows in
            // divisions 10, 10 and 20 give two objects, 10 and 20, in that order.
            return context.Claveprodserv
        .GroupBy(x => new { Division = x.Division })   // Agrupa por la división
        .Select(x => new Claveprodserv { Division = x.Key.Division })  // Crea un objeto por cada división
        .Distinct()                    // Asegura que no haya duplicados
        .OrderBy(x => x.Division)      // Ordena por la propiedad Division
        .ToList();
        }
        [HttpGet]
        [Route("claveprodserv/{division}")]
        public async Task<ActionResult<List<Claveprodserv>>> Getclaveprodservgrupo(string division)
        {
            // Lists the groups of one exact division as objects with only Grupo set. No ordering
            // is applied, so the database decides the order.
            return context.Claveprodserv.Where(x=>x.Division==division)
        .GroupBy(x => new { Grupo = x.Grupo })   // Agrupa por el grupo
        .Select(x => new Claveprodserv { Grupo = x.Key.Grupo })  // Crea un objeto por cada grupo
        .Distinct()                    // Asegura que no haya duplicados
        .ToList();
        }

		[HttpGet]

		[Route("claveprodserv/grupo/{grupo}")]
		public async Task<ActionResult<List<Claveprodserv>>> Getclave(string grupo)
		{
			// Last browsing step: returns full code rows whose Grupo equals the route value
			// exactly, or an empty list for an unknown group.
			var divisiones = context.Claveprodserv.Where(x => x.Grupo == grupo).ToList(); return divisiones;
		}

		/// <summary>
		/// Matches the term as a substring of the description, the similar words or the code
		/// itself, ordered by description. A term such as "caja" (four characters) returns every
		/// match, while "caj" returns at most five.
		/// </summary>
		[Microsoft.AspNetCore.Mvc.HttpGet("buscar/{textoBusqueda}")]
		public async Task<ActionResult<List<Claveprodserv>>> Get(string textoBusqueda)
        {
			if (textoBusqueda.Length > 3) {
				// Input made only of spaces returns an empty list without querying the database.
				if (string.IsNullOrWhiteSpace(textoBusqueda))
				{
					return new List<Claveprodserv>();  // Evita consultas innecesarias
				}

				// Both the term and the columns are lowercased, so "CAJA" and "caja" find the same
				// rows.
				textoBusqueda = textoBusqueda.ToLower();

				return await context.Claveprodserv
						.Where(x => x.Descripcion.ToLower().Contains(textoBusqueda) || x.PalabrasSimilares.ToLower().Contains(textoBusqueda) || x.ClaveProdServ.ToLower().Contains(textoBusqueda))
						.OrderBy(x => x.Descripcion)
						.ToListAsync();
			}
			else { 
			
								if (string.IsNullOrWhiteSpace(textoBusqueda))
				{
					return new List<Claveprodserv>();  // Evita consultas innecesarias
				}

				textoBusqueda = textoBusqueda.ToLower();

				return await context.Claveprodserv
						.Where(x => x.Descripcion.ToLower().Contains(textoBusqueda) || x.PalabrasSimilares.ToLower().Contains(textoBusqueda) || x.ClaveProdServ.ToLower().Contains(textoBusqueda))
						.OrderBy(x => x.Descripcion)
						.Take(5)  // Limita los resultados cuando hay menos de 4 letras
						.ToListAsync();

			}


        }


		/// <summary>
		/// Same length rule as the product search, applied to unit names and unit codes and ordered
		/// by name.
		/// </summary>
		[Microsoft.AspNetCore.Mvc.HttpGet("unidad/{textoBusqueda}")]
		public async Task<ActionResult<List<Claveunidad>>> Getunidad(string textoBusqueda)
		{
			if (textoBusqueda.Length > 3)
			{
				if (string.IsNullOrWhiteSpace(textoBusqueda))
				{
					return new List<Claveunidad>();  // Evita consultas innecesarias
				}

				textoBusqueda = textoBusqueda.ToLower();

				return await context.Claveunidad
						.Where(x => x.Nombre.ToLower().Contains(textoBusqueda) || x.ClaveUnidad.ToLower().Contains(textoBusqueda))
						.OrderBy(x => x.Nombre)
						.ToListAsync();
			}
			else
			{

				if (string.IsNullOrWhiteSpace(textoBusqueda))
				{
					return new List<Claveunidad>();  // Evita consultas innecesarias
				}

				textoBusqueda = textoBusqueda.ToLower();

				return await context.Claveunidad
						.Where(x => x.Nombre.ToLower().Contains(textoBusqueda) || x.ClaveUnidad.ToLower().Contains(textoBusqueda))
						.OrderBy(x => x.Nombre)
						.Take(5)  // Limita los resultados cuando hay menos de 4 letras
						.ToListAsync();

			}


		}
	}
}
