/*
 * Builds by hand, with RenderTreeBuilder, the form shared by the create and edit pages: a card
 * with a header, a row of fields and a save button, inside an EditForm bound to Parcialidad. Each
 * input receives the current property value and a ValueChanged callback that writes the new value
 * back into the Parcialidad object the parent page owns, so the parent sees every edit without
 * copying. Saving is left to the parent, because the EditForm's valid submit invokes the parent's
 * OnValidSubmit. File upload runs through a modal whose close handler stores the returned file id
 * in Parcialidad.ArchivoId and re-renders.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Brimezo.Client.BrimezoBlazor.Componentes.Boton;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Input;
using Brimezo.Client.BrimezoBlazor.Componentes.Modal;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Shared.Models.Ordenes;
using System;
using System.Linq.Expressions;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Components.Forms;
using Brimezo.Client.BrimezoBlazor.Componentes.SubirArchivo;
using System.IO;
using Brimezo.Client.Helpers;
using Brimezo.Client.Repositorios;

namespace Brimezo.Client.Pages.contrato.parcialidadescontrato
{
    public class FormularioContratoParcialidad : ComponentBase
    {
        [Parameter] public ContratoenParcialidades Parcialidad { get; set; }
        [Parameter] public EventCallback OnValidSubmit { get; set; }
        [Inject] private IModalService modal { get; set; }
        [Inject] private IJSRuntime JS { get; set; }
        [Inject] private NavigationManager navigationManager { get; set; }
        [Inject] private IMostrarMensaje mostrarMensajes { get; set; }
        [Inject] private IRepositorio repositorio { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<EditForm>(0);
            builder.AddComponentParameter(1, "Model", Parcialidad);
            // The parent's parameterless callback is wrapped as an EventCallback<EditContext> for
            // EditForm. The EditContext argument is dropped, and the parent reads the data from
            // its own shared object instead.
            builder.AddComponentParameter(2, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, OnValidSubmit));
            builder.AddComponentParameter(3, "ChildContent", (RenderFragment<EditContext>)(context => ConstruirTarjeta));
            builder.CloseComponent();
        }

        private void ConstruirTarjeta(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Card>(0);
            builder.AddComponentParameter(1, "Class", "card mb-3");
            builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(tarjeta =>
            {
                // Inside this fragment, the header, content and actions use sequence numbers 0–2,
                // 3–5 and 6–8, so each sub-component keeps a fixed slot for render diffing.
                tarjeta.OpenComponent<CardCabecera>(0);
                tarjeta.AddComponentParameter(1, "Class", "card-header");
                tarjeta.AddComponentParameter(2, "ChildContent", (RenderFragment)(cabecera =>
                {
                    cabecera.OpenComponent<Texto>(0);
                    cabecera.AddComponentParameter(1, "Typo", Typo.h5);
                    cabecera.AddComponentParameter(2, "Class", "mb-0");
                    cabecera.AddComponentParameter(3, "ChildContent", (RenderFragment)(texto => texto.AddContent(0, " Contrato en Parcialidades")));
                    cabecera.CloseComponent();
                }));
                tarjeta.CloseComponent();

                tarjeta.OpenComponent<CardContenido>(3);
                tarjeta.AddComponentParameter(4, "Class", "card-body bg-light border-top");
                tarjeta.AddComponentParameter(5, "ChildContent", (RenderFragment)ConstruirCampos);
                tarjeta.CloseComponent();

                tarjeta.OpenComponent<CardAcciones>(6);
                tarjeta.AddComponentParameter(7, "Class", "card-footer border-top text-right");
                tarjeta.AddComponentParameter(8, "ChildContent", (RenderFragment)ConstruirAcciones);
                tarjeta.CloseComponent();
            }));
            builder.CloseComponent();
        }

        private void ConstruirCampos(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "form-row");

            // Each column gets its own outer sequence number (2 to 8), and AgregarColumna opens a
            // region for it, so the numbers inside each column lambda can restart at 0 without
            // clashing.
            AgregarColumna(builder, 2, columna =>
            {
                AgregarEtiqueta(columna, 0, "nombre", "Nombre");
                // The text field starts at 3 because AgregarEtiqueta uses secuencia through
                // secuencia + 2.
                AgregarCampoTexto(columna, 3, "nombre", "Nombre", () => Parcialidad.Nombre, Parcialidad.Nombre, valor => Parcialidad.Nombre = valor);
            });

            AgregarColumna(builder, 3, columna =>
            {
                AgregarEtiqueta(columna, 0, "descripcion", "Descripción");
                AgregarCampoTexto(columna, 3, "descripcion", "Descripción", () => Parcialidad.Descripcion, Parcialidad.Descripcion, valor => Parcialidad.Descripcion = valor);
            });

            AgregarColumna(builder, 4, columna =>
            {
                AgregarEtiqueta(columna, 0, "fechacargo", "Fecha de Cargo");
                columna.OpenComponent<InputFecha<DateTime?>>(3);
                columna.AddComponentParameter(4, "Value", Parcialidad.FechadeCargo);
                // The callback is created with this as the receiver, so the form re-renders after
                // each assignment. The same holds for every ValueChanged callback in this method.
                columna.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<DateTime?>(this, valor => Parcialidad.FechadeCargo = valor));
                columna.CloseComponent();
            });

            AgregarColumna(builder, 5, columna =>
            {
                AgregarEtiqueta(columna, 0, "importe", "Importe");
                columna.OpenComponent<CampoNumero<decimal>>(3);
                columna.AddComponentParameter(4, "id", "importe");
                columna.AddComponentParameter(5, "placeholder", "Importe");
                columna.AddComponentParameter(6, "Value", Parcialidad.PagoEsperadoRedondeado);
                columna.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<decimal>(this, valor => Parcialidad.PagoEsperadoRedondeado = valor));
                columna.CloseComponent();
            });

            AgregarColumna(builder, 6, columna =>
            {
                columna.AddMarkupContent(0, "<br>");
                columna.OpenComponent<CasillaVerificacion<bool>>(1);
                columna.AddComponentParameter(2, "Label", "Cuadrar Cantidades");
                columna.AddComponentParameter(3, "Value", Parcialidad.Ajuste_CuadrarCantidades);
                // Toggling this flag re-renders the form through the callback, which is what shows
                // or hides the comment column below.
                columna.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create<bool>(this, valor => Parcialidad.Ajuste_CuadrarCantidades = valor));
                columna.CloseComponent();
            });

            // The comment column keeps sequence 7 whether it is shown or not, so the upload column
            // at 8 is diffed as the same node in both states. Clearing the checkbox hides the
            // field but leaves any ComentariosdeAjuste already typed in the model.
            if (Parcialidad.Ajuste_CuadrarCantidades)
            {
                AgregarColumna(builder, 7, columna =>
                {
                    AgregarEtiqueta(columna, 0, "comentario", "Comentario del Ajuste");
                    // Passing filas = 2 sends Rows to CampoTexto; the other text fields omit it.
                    AgregarCampoTexto(columna, 3, "comentario", "Comentario del Ajuste", () => Parcialidad.ComentariosdeAjuste, Parcialidad.ComentariosdeAjuste, valor => Parcialidad.ComentariosdeAjuste = valor, 2);
                });
            }

            AgregarColumna(builder, 8, columna =>
            {
                columna.AddMarkupContent(0, "<br>");
                columna.OpenComponent<Boton>(1);
                columna.AddComponentParameter(2, "Class", "btn btn-falcon-default btn-sm mx-2");
                // Unlike the save button, which uses ButtonType.Submit, this one is
                // ButtonType.Button and only calls SubirArchivo on click.
                columna.AddComponentParameter(3, "ButtonType", ButtonType.Button);
                columna.AddComponentParameter(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SubirArchivo));
                columna.AddComponentParameter(5, "ChildContent", (RenderFragment)(boton =>
                {
                    boton.OpenComponent<Icono>(0);
                    boton.AddComponentParameter(1, "Icon", "fas fa-upload");
                    boton.AddComponentParameter(2, "data-fa-transform", "shrink-3 down-2");
                    boton.CloseComponent();
                    boton.OpenComponent<Texto>(3);
                    boton.AddComponentParameter(4, "Typo", Typo.normal);
                    boton.AddComponentParameter(5, "Class", "d-none d-sm-inline-block ml-1");
                    boton.AddComponentParameter(6, "ChildContent", (RenderFragment)(texto => texto.AddContent(0, "Subir Archivo")));
                    boton.CloseComponent();
                }));
                columna.CloseComponent();
            });

            builder.CloseElement();
        }

        private void ConstruirAcciones(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Boton>(0);
            builder.AddComponentParameter(1, "Class", "btn btn-falcon-default btn-sm mr-2");
            // This is the only Submit button, so it alone leads EditForm to run validation and,
            // when the form is valid, the parent's OnValidSubmit.
            builder.AddComponentParameter(2, "ButtonType", ButtonType.Submit);
            builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(boton =>
            {
                boton.OpenComponent<Icono>(0);
                boton.AddComponentParameter(1, "Icon", "fas fa-check fs--2 mr-1");
                boton.CloseComponent();
                boton.AddContent(2, " Guardar");
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// OpenRegion scopes the numbers 0–4 used here. That lets this method be called many times
        /// on one builder, with only the outer secuencia telling the columns apart.
        /// </summary>
        private static void AgregarColumna(RenderTreeBuilder builder, int secuencia, RenderFragment contenido)
        {
            builder.OpenRegion(secuencia);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "col-sm-3");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "form-group");
            builder.AddContent(4, contenido);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// This uses secuencia, secuencia + 1 and secuencia + 2, so the caller's next frame must
        /// start at secuencia + 3 or later.
        /// </summary>
        private static void AgregarEtiqueta(RenderTreeBuilder builder, int secuencia, string campo, string texto)
        {
            builder.OpenComponent<InputLabel>(secuencia);
            builder.AddComponentParameter(secuencia + 1, "for", campo);
            builder.AddComponentParameter(secuencia + 2, "ChildContent", (RenderFragment)(etiqueta => etiqueta.AddContent(0, texto)));
            builder.CloseComponent();
        }

        /// <summary>
        /// This takes sequence numbers secuencia to secuencia + 7. Rows has the fixed slot
        /// secuencia + 5 and is skipped when filas is null, so Value and ValueChanged keep the same
        /// numbers either way. With secuencia 3, Rows uses 8, Value 9 and ValueChanged 10.
        /// </summary>
        private void AgregarCampoTexto(RenderTreeBuilder builder, int secuencia, string id, string textoAyuda, Expression<Func<string>> campo, string valor, Action<string> asignar, int? filas = null)
        {
            builder.OpenComponent<CampoTexto<string>>(secuencia);
            builder.AddComponentParameter(secuencia + 1, "id", id);
            builder.AddComponentParameter(secuencia + 2, "Type", InputType.Text);
            builder.AddComponentParameter(secuencia + 3, "placeholder", textoAyuda);
            builder.AddComponentParameter(secuencia + 4, "For", campo);
            if (filas.HasValue)
            {
                builder.AddComponentParameter(secuencia + 5, "Rows", filas.Value);
            }
            builder.AddComponentParameter(secuencia + 6, "Value", valor);
            builder.AddComponentParameter(secuencia + 7, "ValueChanged", EventCallback.Factory.Create<string>(this, asignar));
            builder.CloseComponent();
        }

        private void SubirArchivo()
        {
            // The handler is attached on every click and removed in ModalClosed, so each upload
            // attempt is handled once. Without the removal, repeated uploads would stack handlers,
            // and ModalClosed would run several times per close.
            modal.Show<SubirArchivoDragDrop>("Subir Archivo");
            modal.OnClose += ModalClosed;
        }

        private async void ModalClosed(ModalResult modalResult)
        {
            modal.OnClose -= ModalClosed;
            // The modal's data must be a Guid or text that parses as one. A cancel, null data or
            // any unparsable text leaves ArchivoId unchanged. For example, a Guid passed as Data
            // round-trips through ToString and parses back to the same id.
            if (modalResult.Cancelled || modalResult.Data == null || !Guid.TryParse(modalResult.Data.ToString(), out Guid archivoId))
            {
                // StateHasChanged is called explicitly because the modal service invokes this
                // handler as a plain delegate, not as an EventCallback that would re-render
                // automatically.
                StateHasChanged();
                return;
            }

            // Only the id is stored here; the parent page sends it with the rest of the record
            // when it saves.
            Parcialidad.ArchivoId = archivoId;
            StateHasChanged();

        }
    }
}
