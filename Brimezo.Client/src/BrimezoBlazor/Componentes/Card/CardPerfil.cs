/*
 * A person's tile in a people grid: the photo (api/Imagenes/original/{Imagen}, or the "not
 * found" image when there is none), the name, and links built from the routes the page gives:
 * UrlEditar/{Id}, UrlDetalles/{Id}/{Nombre} (when VerDetalles) and UrlDocumentos/{Id}.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.BrimezoBlazor.Base;
using Brimezo.Client.BrimezoBlazor.Utilities;

namespace Brimezo.Client.BrimezoBlazor.Componentes.Card
{
    /// <summary>
    /// Tarjeta de perfil de una persona.
    /// </summary>
    public class CardPerfil : ProComponentBase
    {
        protected string Classname => new CssBuilder("col-6 col-md-4 col-lg-3 col-xxl-2 mb-1")
                                          .AddClass(Class)
                                       .Build();

        [Parameter] public string Nombre { get; set; }
        [Parameter] public Guid Id { get; set; }
        /// <summary>
        /// Id de la foto; sin foto se muestra la imagen de no encontrada.
        /// </summary>
        [Parameter] public Guid? Imagen { get; set; }
        [Parameter] public string UrlEditar { get; set; }
        [Parameter] public string UrlDetalles { get; set; }
        [Parameter] public string UrlDocumentos { get; set; }
        [Parameter] public bool VerDetalles { get; set; }
        /// <summary>
        /// El servidor no tiene ruta para borrar personas, así que la tarjeta no ofrece borrar.
        /// </summary>
        [Parameter] public bool VerBorrar { get; set; }

        private string Foto => Imagen.HasValue && Imagen.Value != Guid.Empty
            ? $"/api/Imagenes/original/{Imagen.Value}/"
            : "/Img/img_notfound.png";

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddMultipleAttributes(1, (IEnumerable<KeyValuePair<string, object>>)UserAttributes);
            builder.AddAttribute(2, "class", Classname);
            builder.AddAttribute(3, "style", Style);
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "bg-white p-3 h-100");
            builder.OpenElement(6, "img");
            builder.AddAttribute(7, "class", "img-thumbnail img-fluid rounded-circle mb-3 shadow-sm");
            builder.AddAttribute(8, "src", Foto);
            builder.AddAttribute(9, "alt", Nombre);
            builder.AddAttribute(10, "width", "100");
            builder.CloseElement();
            builder.OpenElement(11, "h6");
            builder.AddAttribute(12, "class", "mb-1");
            builder.AddContent(13, Nombre);
            builder.CloseElement();
            builder.OpenElement(14, "p");
            builder.AddAttribute(15, "class", "fs--2 mb-1");
            AgregarEnlace(builder, 16, $"{UrlEditar}/{Id}", "Editar");
            if (VerDetalles)
                AgregarEnlace(builder, 17, $"{UrlDetalles}/{Id}/{Uri.EscapeDataString(Nombre ?? string.Empty)}", "Detalles");
            AgregarEnlace(builder, 18, $"{UrlDocumentos}/{Id}", "Documentos");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        private static void AgregarEnlace(RenderTreeBuilder builder, int secuencia, string href, string texto)
        {
            builder.OpenRegion(secuencia);
            builder.OpenElement(0, "a");
            builder.AddAttribute(1, "class", "mx-1");
            builder.AddAttribute(2, "href", href);
            builder.AddContent(3, texto);
            builder.CloseElement();
            builder.CloseRegion();
        }
    }
}
