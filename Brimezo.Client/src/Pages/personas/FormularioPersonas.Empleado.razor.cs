/*
 * Drives one Blazor form that both creates and edits an employee. When the server returns a record
 * for PersonaId, it goes into EmpleadoEditar; otherwise the blank Empleado is filled in.
 * Initialization loads the employee and the departments and builds the job-post picker lists from
 * the TipoDePuesto enum. The first render then loads the payment, tax, frequency, bank, account,
 * shift and user catalogues. The photo modal and the department modal write their results to
 * whichever employee object is active. Saving checks the daily wage, turns the picked entries back
 * into EmpleadoPuestos, and posts or puts the record before returning to the index.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.JSInterop;
using Brimezo.Client.Helpers;
using Brimezo.Client.BrimezoBlazor.Componentes.Modal;
using Brimezo.Client.BrimezoBlazor.Componentes.SelectorMultiple;
using Brimezo.Client.BrimezoBlazor.Componentes.SubirArchivo;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models;
using Brimezo.Shared.Models.CuentasparaBancos;
using Brimezo.Shared.Models.Nomina;
using Brimezo.Shared.Models.Sat;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Brimezo.Client.Pages.personas
{
    [Authorize(Roles = "admin")]
    [Route("/crear-personas")]
    [Route("/editar-personas/{PersonaId:guid}")]
    public partial class FormularioPersonas : ComponentBase
    {
        [Inject] IModalService modal { get; set; }
        [Inject] private IJSRuntime JS { get; set; }
        [Inject] private IMostrarMensaje mostrarMensajes { get; set; }
        [Inject] private NavigationManager navigationManager { get; set; }
        [Inject] private IRepositorio repositorio { get; set; }
        /// <summary>
        /// PuestoSeleccionados starts empty, so a new employee begins with no job posts chosen. The
        /// picker binds to the SelectorMultipleModel lists derived from these enum lists, and
        /// saving reads those derived lists.
        /// </summary>
        public List<TipoDePuesto> PuestoSeleccionados { get; set; } = new List<TipoDePuesto>();
        public List<TipoDePuesto> PuestoNoSeleccionados { get; set; } = new List<TipoDePuesto>();
        private List<SelectorMultipleModel> Seleccionados { get; set; } = new List<SelectorMultipleModel>();
        private List<SelectorMultipleModel> NoSeleccionados { get; set; } = new List<SelectorMultipleModel>();

        /// <summary>
        /// The Editar set mirrors the creation set, but its chosen and unchosen posts come from the
        /// server's EmpleadoActualizacionDTO.
        /// </summary>
        public List<TipoDePuesto> PuestoSeleccionadosEditar { get; set; } = new List<TipoDePuesto>();
        public List<TipoDePuesto> PuestoNoSeleccionadosEditar { get; set; } = new List<TipoDePuesto>();
        private List<SelectorMultipleModel> SeleccionadosEditar { get; set; } = new List<SelectorMultipleModel>();
        private List<SelectorMultipleModel> NoSeleccionadosEditar { get; set; } = new List<SelectorMultipleModel>();

        /// <summary>
        /// A non-null EmpleadoEditar is the test used throughout to tell edit mode from create
        /// mode. It stays null when the fetch in ObtenerEmpleado reports an error.
        /// </summary>
        private Empleado EmpleadoEditar;
        public Empleado Empleado = new Empleado();
        private List<FormadePago> ListaFormadePagos { get; set; } = new List<FormadePago>();
        private List<RegimenFiscal> ListaRegimenFiscal { get; set; } = new List<RegimenFiscal>();
        private List<FrecuenciaPago> ListaFrecuenciadePago { get; set; } = new List<FrecuenciaPago>();
        private List<Empleado> ListaEmpleados { get; set; } = new List<Empleado>();
        private List<Bancos> ListaBancos { get; set; } = new List<Bancos>();
        private List<CuentasBancarias> ListaCuentasBancarias { get; set; } = new List<CuentasBancarias>();
        private List<Turnos> ListaTurnos { get; set; } = new List<Turnos>();
        private List<UsuarioDTO> ListaUsuarios { get; set; } = new List<UsuarioDTO>();
        /// <summary>
        /// Ver_Motivos shows the dismissal-reasons panel; MotivosdeBaja sets it and
        /// closeUploadModal clears it.
        /// </summary>
        private bool Ver_Motivos = false;

        [Parameter]
        public Guid PersonaId { get; set; }
        /// <summary>
        /// ObtenerEmpleado must finish before the edit lists are built, because it sets
        /// EmpleadoEditar and PuestoSeleccionadosEditar, which the edit-mode check below reads.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            // The hire date defaults to now only on the blank employee; an edited record keeps its
            // own date.
            Empleado.Fecha_Alta = DateTime.Now;

            await ObtenerEmpleado();
            await CargarDepartamentos();

            //Los TipoDePuesto asi es como los tenemos
            List<TipoDePuesto> PuestosDis = new List<TipoDePuesto>();
            // Enum.GetValues yields every declared post, so in create mode all posts start on the
            // unselected side.
            foreach (TipoDePuesto puesto in Enum.GetValues(typeof(TipoDePuesto)))
            {
                PuestosDis.Add(puesto);
            }
            PuestoNoSeleccionados = PuestosDis; //todos

            //convertirlo en selectormultiple como es el componente
            Seleccionados = PuestoSeleccionados.Select(x => new SelectorMultipleModel(((int)x).ToString(), x.ToString())).ToList();
            // Each entry's key is the enum's integer value as a string, so a post whose value is 3
            // gets key "3". CrearEmpleado and EditarEmpleado parse that key back with int.Parse,
            // so the key must stay numeric.
            NoSeleccionados = PuestoNoSeleccionados.Select(x => new SelectorMultipleModel(((int)x).ToString(), x.ToString())).ToList();

            //Entrando a la edicion
            if(EmpleadoEditar != null)
            {
                SeleccionadosEditar = PuestoSeleccionadosEditar.Select(x => new SelectorMultipleModel(((int)x).ToString(), x.ToString())).ToList();
                NoSeleccionadosEditar = PuestoNoSeleccionadosEditar.Select(x => new SelectorMultipleModel(((int)x).ToString(), x.ToString())).ToList();
            }
        }

        private async Task MotivosdeBaja()
        {
            Ver_Motivos = true;
        }

        private async void closeUploadModal()
        {
            Ver_Motivos = false;
        }

        private void SubirArchivo()
        {
            // The handler is attached after the modal opens. ModalClosed detaches it first, so
            // each upload triggers exactly one callback and handlers do not pile up.
            modal.Show<SubirArchivoDragDrop>("Subir Archivo");
            modal.OnClose += ModalClosed;
        }

        private async void ModalClosed(ModalResult modalResult)
        {
            modal.OnClose -= ModalClosed;
            // The modal result is used only when it parses as a Guid. A cancelled, empty or
            // non-Guid result just re-renders without touching the photo.
            if (modalResult.Cancelled || modalResult.Data == null || !Guid.TryParse(modalResult.Data.ToString(), out Guid FotoId))
            {
                StateHasChanged();
                return;
            }
            //FotoId es el guid que nos devolvio el modal
            if(EmpleadoEditar != null)
            {
                EmpleadoEditar.Foto = FotoId;
                StateHasChanged();
            }
            else
            {
                Empleado.Foto = FotoId;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Catalogues load one after another on the first render only. StateHasChanged after each
        /// call lets every dropdown fill as soon as its own request returns, instead of waiting for
        /// all of them.
        /// </summary>
        protected override async void OnAfterRender(bool firstRender)
        {
            base.OnAfterRender(firstRender);

            if (firstRender)
            {
                var ObtenerFormadePagos = await repositorio.Get<List<FormadePago>>("api/Sat/Formadepago");
                // Responses are assigned as returned; only the user list below falls back to an
                // empty list when Response is null.
                ListaFormadePagos = ObtenerFormadePagos.Response;
                StateHasChanged();


                var ObtenerRegimenFiscal = await repositorio.Get<List<RegimenFiscal>>("api/Sat/RegimenFiscal");
                ListaRegimenFiscal = ObtenerRegimenFiscal.Response;
                StateHasChanged();

               var ObtenerFrecuenciadePago = await repositorio.Get<List<FrecuenciaPago>>("api/Sat/FrecuenciaPago");
               ListaFrecuenciadePago = ObtenerFrecuenciadePago.Response;
               StateHasChanged();

                var ObtenerBancos = await repositorio.Get<List<Bancos>>("api/Bancos");
                ListaBancos = ObtenerBancos.Response;
                StateHasChanged();

                var ObtenerCuentasBancarias = await repositorio.Get<List<CuentasBancarias>>("api/CuentasBancarias/ListaCuentasBancarias");
                ListaCuentasBancarias = ObtenerCuentasBancarias.Response;
                StateHasChanged();
                
                var ObtenerTurnos = await repositorio.Get<List<Turnos>>("api/Turnos");
                ListaTurnos = ObtenerTurnos.Response;
                StateHasChanged();

                var ObtenerUsuarios = await repositorio.Get<List<UsuarioDTO>>("api/Usuarios/Sinpaginacion");
                ListaUsuarios = ObtenerUsuarios.Response ?? new List<UsuarioDTO>();
                StateHasChanged();
                // In create mode the receipt is reset to the minimum daily wage, and the blank employee gets an
                // Imss object so that the IMSS fields and ValidarEmpleado have DatosImss to read.
                if (EmpleadoEditar == null)
                {
                    RecibodeNomina = Calcular(141.70m);
                }
                Empleado.DatosImss = new Imss();
            }
        }

        /// <summary>
        /// Uses the name, then the email, then the UserId, whichever is first non-blank. A name
        /// paired with a different non-empty email gives "name (email)". When the name is blank the
        /// email becomes nombre, equals Email, and is returned alone.
        /// </summary>
        private string EtiquetaUsuario(UsuarioDTO usuario)
        {
            var nombre = string.IsNullOrWhiteSpace(usuario.Nombre) ? usuario.Email : usuario.Nombre;
            if (string.IsNullOrWhiteSpace(nombre))
            {
                return usuario.UserId;
            }

            if (!string.IsNullOrWhiteSpace(usuario.Email) && nombre != usuario.Email)
            {
                return $"{nombre} ({usuario.Email})";
            }

            return nombre;
        }


        private async Task CrearEmpleado()
        {
            // ValidarEmpleado has already shown its own message when it fails, so this just stops.
            if(await ValidarEmpleado(Empleado) == false)
            {
                return;
            }
            //Convirtiendo a Tipo de puestos
            Empleado.EmpleadoPuestos = Seleccionados.Select(x => new EmpleadoPuestos
            {
                TipoDePuesto = (TipoDePuesto)int.Parse(x.Llave)
            }).ToList();
            // On an error the server's response body is shown and the page stays open with the
            // data intact; only success navigates away.
            var httpResponse = await repositorio.Post<Empleado>("api/Persona", Empleado);
            if (httpResponse.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await httpResponse.GetBody());
                return;
            }
            await mostrarMensajes.MostrarMensajeExitoso("Empleado Creado");
            navigationManager.NavigateTo("indice-personas");
        }

        public async Task ObtenerEmpleado()
        {
            // Any error response leaves EmpleadoEditar null, which keeps the page in create mode.
            var httpResponse = await repositorio.Get<EmpleadoActualizacionDTO>($"api/Persona/Actualizar/{PersonaId}");
            if (!httpResponse.Error)
            {
                var EmpleadoActualizacionDTO = httpResponse.Response;
                EmpleadoEditar = EmpleadoActualizacionDTO.Empleado;
                PuestoNoSeleccionadosEditar = EmpleadoActualizacionDTO.PuestoNoSeleccionados;
                PuestoSeleccionadosEditar = EmpleadoActualizacionDTO.PuestoSeleccionados;

                // A stored employee without IMSS data gets an empty Imss so the form bindings have
                // an object, and the receipt uses the minimum wage. Otherwise the receipt uses the
                // stored daily wage and the IMSS section starts visible.
                if (EmpleadoEditar.DatosImss == null)
                {
                    EmpleadoEditar.DatosImss = new Imss();
                    RecibodeNomina = Calcular(141.70m);
                }
                else
                {
                    RecibodeNomina = Calcular(EmpleadoEditar.DatosImss.Salario_Diario);
                    isImss = true;
                }
            }
        }

        private async Task EditarEmpleado()
        {
            if(await ValidarEmpleado(EmpleadoEditar) == false)
            {
                return;
            }
            EmpleadoEditar.EmpleadoPuestos = SeleccionadosEditar.Select(x => new EmpleadoPuestos
            {
                TipoDePuesto = (TipoDePuesto)int.Parse(x.Llave)
            }).ToList();
            var httpResponse = await repositorio.Put<Empleado>("api/Persona", EmpleadoEditar);
            if (httpResponse.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await httpResponse.GetBody());
                return;
            }
            await mostrarMensajes.MostrarMensajeExitoso("Empleado Actualizado");
            navigationManager.NavigateTo("indice-personas");
        }


        /// <summary>
        /// Runs two checks in order: the daily wage must reach 141.70, then a receipt built from
        /// that wage must have a SalarioNeto no greater than Salario_Deseado. For example, 150.00
        /// passes the first check and still fails if the receipt's net exceeds the desired wage.
        /// Any exception inside the try is reported and treated as a failure.
        /// </summary>
        private async Task<bool> ValidarEmpleado(Empleado empleado)
        {
            RecibodeNomina recnom = new RecibodeNomina();
            recnom.SalarioDiario = empleado.DatosImss.Salario_Diario;
            try
            {
                // 141.70 is the minimum daily wage named in the error text; lower values are
                // rejected before any further check.
                if (empleado.DatosImss.Salario_Diario < 141.70m)
                {
                    await mostrarMensajes.MostrarMensajeError($"El salario es menor al minimo SMG = $ 141.70");
                    return false;
                }
                if (recnom.SalarioNeto > empleado.DatosImss.Salario_Deseado)
                {
                    await mostrarMensajes.MostrarMensajeError($"El salario deseado es menor al Salario Neto");
                    return false;
                }
            }
            catch (Exception ex)
            {
                await mostrarMensajes.MostrarMensajeError($"Trataste de leer nulo");
                await mostrarMensajes.MostrarMensajeError($"{ex}");
                return false;
            }
            return true;
        }

        private async Task BajaEmpleado()
        {

            // Dismissal sends EmpleadoEditar as it stands, without running ValidarEmpleado.
            var httpResponse = await repositorio.Put<Empleado>("api/Persona/DarDeBaja", EmpleadoEditar);
            if (httpResponse.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await httpResponse.GetBody());
                return;
            }
            await mostrarMensajes.MostrarMensajeExitoso("Empleado dado de baja");
            navigationManager.NavigateTo("indice-personas");
        }

        //Para referenciar el modal y poder mostrarlo
        private bool Vermodaldepartamentos = false;
        /// <summary>
        /// Stays null until VerModal runs. AgregarDepartamento and QuitarDepartamento work on it,
        /// so they depend on the modal having been opened first.
        /// </summary>
        public DeptoEmpleadosAsignadosDTO DeptoEmpleadosAsignadosDTO;
        //Esta opcion mostrar el modal//
        public async Task VerModal()
        {
            //Si es Nuevo Registro no tiene departamentos
            List<DepartamentoEmpleado> Temporal = new List<DepartamentoEmpleado>();
            // The list is seeded from the blank employee and replaced by the edited employee's
            // list when editing, so the modal always starts from the active record.
            Temporal = Empleado.DepartamentosAsignados;
            if (EmpleadoEditar != null)
            {
                Temporal = EmpleadoEditar.DepartamentosAsignados;
            }
            DeptoEmpleadosAsignadosDTO = new DeptoEmpleadosAsignadosDTO
            {
                //agregando los deptos que ya tenia empleado
                DepartamentosconEmpleados = Temporal
            };
            Vermodaldepartamentos = true;
        }
        //Cerrar Modal, asigno los Deptos//
        private void closeModaldepto()
        {
            //Una vez Cerrado el modal, asignamos a Empleado los Deptos que tiene el DTO
            Empleado.DepartamentosAsignados = DeptoEmpleadosAsignadosDTO.DepartamentosconEmpleados;
            // The modal's list is always written back to Empleado, and also to EmpleadoEditar in
            // edit mode, before the modal hides.
            if (EmpleadoEditar != null)
            {
                EmpleadoEditar.DepartamentosAsignados = DeptoEmpleadosAsignadosDTO.DepartamentosconEmpleados;
            }
            Vermodaldepartamentos = false;
        }
        public Departamento DepartamentoSeleccionado { get; set; }
        private List<Departamento> ListaDepartamentos { get; set; } = new List<Departamento>();
        public async Task CargarDepartamentos()
        {
            // The department list feeds the selector whose choice lands in
            // DepartamentoSeleccionado.
            ListaDepartamentos = (await repositorio.Get<List<Departamento>>("api/Departamento")).Response;
            StateHasChanged();
        }
        /// <summary>
        /// Rejects a missing selection and any department whose DepartamentoId is already in the
        /// DTO's list. A new link is added with Empleado left null, since only the department is
        /// known here.
        /// </summary>
        private async Task AgregarDepartamento() //se usa en el formulario
        {
            //Si no seleccionan un departamento
            if (DepartamentoSeleccionado == null)
            {
                await mostrarMensajes.MostrarMensajeError($"No has seleccionado un departamento");
                return;
            }
            //Si encuentro coincidencia en los id de la lista del depto con el que quiero agregar
            if (DeptoEmpleadosAsignadosDTO.DepartamentosconEmpleados.Where(x => x.Departamento.DepartamentoId == DepartamentoSeleccionado.DepartamentoId).Count() > 0)
            {
                await mostrarMensajes.MostrarMensajeError($"Ya habías agregado '{DepartamentoSeleccionado.Nombre}");
                return;
            }
            //Si no es el caso, lo agregamos a la lista
            var depto = new DepartamentoEmpleado()
            {
                Empleado = null,
                Departamento = DepartamentoSeleccionado
            };
            //agregando al DTO
            DeptoEmpleadosAsignadosDTO.AddDepartamento(depto);
        }
        /// <summary>
        /// Removal happens only when the JS confirmation dialog returns true; declining leaves the
        /// list unchanged.
        /// </summary>
        private async Task QuitarDepartamento(DepartamentoEmpleado depSeleccionado) //se usa en el Formulario
        {
            var mensaje = "¿Desea remover este departamento: " + depSeleccionado.Departamento.Nombre + "?";
            var OpcionSeleccionada = await JS.Confirm("Confirmar", mensaje, IJSRuntimeExtensionMethods.TipoMensajeSweetAlert.question);
            if (OpcionSeleccionada)
            {
                DeptoEmpleadosAsignadosDTO.QuitarDepartamento(depSeleccionado);
            }
        }

        public bool isImss;
        /// <summary>
        /// Flips the visibility of the IMSS section; ObtenerEmpleado turns it on for records that
        /// already have IMSS data.
        /// </summary>
        public async Task VerImss()
        {

            isImss = !isImss;
        }

        /// <summary>
        /// Reads EmpleadoEditar, so it applies to edit mode only. It just shows a message; the
        /// blocking check lives in ValidarEmpleado.
        /// </summary>
        private void VerificarMinimo()
        {
            if (EmpleadoEditar.DatosImss.Salario_Diario < 141.70m)
            {
                mostrarMensajes.MostrarMensajeError(
                    $"Salario minimo 2021 es 141.70, el introducido: {EmpleadoEditar.DatosImss.Salario_Diario.ToString()}");
            }
        }

        /// <summary>
        /// Builds a receipt with a new id, the given daily wage and the current time. It stores the
        /// receipt in the RecibodeNomina field and also returns it, so the callers' own assignment
        /// sets the same object.
        /// </summary>
        private RecibodeNomina Calcular(decimal salario)
        {
            //Para no pasar el salario completo, solo el que necesito
            return RecibodeNomina = new RecibodeNomina
            {
                RecibodeNominaId = Guid.NewGuid(),
                SalarioDiario = salario,
                Fecha = DateTime.Now,
            };
        }

        /// <summary>
        /// Starts at the minimum daily wage so the receipt has a value before the first render or
        /// the fetch replaces it.
        /// </summary>
        private RecibodeNomina RecibodeNomina = new RecibodeNomina { SalarioDiario = 141.70m };
        bool Infonavit;
        /// <summary>
        /// The checkbox value is cast to bool and always written to the blank employee's IMSS data.
        /// In edit mode it is also written to EmpleadoEditar's, which is the record that gets
        /// saved.
        /// </summary>
        private async Task CheckChanged(ChangeEventArgs ev)
        {
            Infonavit = (bool)ev.Value;
            Empleado.DatosImss.CreditoInfonavit = Infonavit;
            //Le damos prioridad a Editar Empleado si no esta nulo
            if (EmpleadoEditar != null)
            {
                EmpleadoEditar.DatosImss.CreditoInfonavit = (bool)ev.Value;
            }
        }

    }


}
