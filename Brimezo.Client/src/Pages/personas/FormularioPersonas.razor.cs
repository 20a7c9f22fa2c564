/*
 * State for an admin-only page served at two routes, where the edit route only matches when
 * PersonaId parses as a GUID.
 */
using System.Text.Json;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Empleado;
using Brimezo.Shared.Models.Nomina;
using ComponenteSelect2 = NEvaldas.Blazor.Select2.Select2<Brimezo.Shared.DTOs.OptionClass>;

namespace Brimezo.Client.Pages.personas
{
    [Microsoft.AspNetCore.Authorization.Authorize(Roles = "admin")]
    [Microsoft.AspNetCore.Components.Route("/crear-personas")]
    [Microsoft.AspNetCore.Components.Route("/editar-personas/{PersonaId:guid}")]
    public partial class FormularioPersonas
    {
        /// <summary>
        /// Starts as an empty instance, so it is non-null on the create route before anything
        /// loads.
        /// </summary>
        private Empleado EmpleadoEditar = new Empleado();
		private bool Ver_Motivos = false;
        public DeptoEmpleadosAsignadosDTO DeptoEmpleadosAsignadosDTO = new();
		private bool Vermodaldepartamentos = false;
        public bool isImss = false;
        private bool Infonavit = false;
	}
}
