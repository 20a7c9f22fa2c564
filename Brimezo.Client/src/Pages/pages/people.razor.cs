/*
 * Renders the employee directory card. BuildRenderTree emits the header with a new-employee link,
 * a text search box and a department selector. It then inserts the staff grid, which
 * BuildEmployeeGrid writes as one HTML string from the Employees table. Both tables are static, so
 * every render gives the same output.
 */
using System;
using System.Linq;
using System.Text;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;

namespace Brimezo.Client.Pages.pages
{
    [Route("/empleados")]
    public class People : ComponentBase
    {
        /// <summary>
        /// Relative link to a static profile page, used by every employee except the first.
        /// </summary>
        private const string TemplateProfileLink = "../pages/profile.html";

        private static readonly string[] Departments = { "Compras", "Ventas", "Contabilidad", "Almacen" };

        /// <summary>
        /// Array position matters, because BuildEmployeeGrid picks each photo by index. Reordering
        /// or inserting entries changes which picture sits beside which name. The first entry links
        /// to the app route perfil instead of the shared page. Entries carry no key, so a repeated
        /// name simply yields two cards.
        /// </summary>
        private static readonly (string Link, string Name, string Organization)[] Employees =
        {
            ("perfil", "Emilia Clarke", "Technext limited"),
            (TemplateProfileLink, "Kit Harington", "Harvard Korea Society"),
            (TemplateProfileLink, "Sophie Turner", "Graduate Student Council"),
            (TemplateProfileLink, "Peter Dinklage", "Art Club, MIT"),
            (TemplateProfileLink, "Nikolaj Coster", "Archery Club, MIT"),
            (TemplateProfileLink, "Isaac Hempstead", "Asymptones"),
            (TemplateProfileLink, "Alfie Allen", "Brain Trust"),
            (TemplateProfileLink, "Iain Glen", "GSAS Action Coalition"),
            (TemplateProfileLink, "Liam Cunningham", "Caving Club, MIT"),
            (TemplateProfileLink, "John Bradley", "Chess Club"),
            (TemplateProfileLink, "Rory McCann", "Chamber Music Society"),
            (TemplateProfileLink, "Joe Dempsie", "Clubchem"),
            (TemplateProfileLink, "Maisie Williams", "Brain Trust"),
            (TemplateProfileLink, "Lena Headey", "Clubchem"),
            (TemplateProfileLink, "Gwendoline Christie", "Technext limited"),
            (TemplateProfileLink, "Nathalie Emmanuel", "Asymptones"),
            (TemplateProfileLink, "Natalie Dormer", "Musical Club"),
            (TemplateProfileLink, "Carice Houten", "Concert Choir"),
            (TemplateProfileLink, "Hannah Murray", "Career Club"),
            (TemplateProfileLink, "Rose Leslie", "Musical Club"),
            (TemplateProfileLink, "Rory McCann", "Alpine Ski Club"),
            (TemplateProfileLink, "Diana Rigg", "Clubchem"),
            (TemplateProfileLink, "Michelle Fairley", "Alpha Chi Omega"),
            (TemplateProfileLink, "Gemma Whelan", "Chamber Music Society"),
        };

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The element stack here is card, header, row, column, form, inner row, select column
            // and select. The seven closes after the loop unwind all of these except the card,
            // which the last close ends after the grid.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "card");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "card-header bg-light");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "row align-items-center");
            builder.AddMarkupContent(6, "<div class=\"col\"><h5 class=\"mb-0\" id=\"followers\">Empleados</h5></div>\n            ");
            // The Nuevo button is a plain link to the relative path formulario-personas.
            builder.AddMarkupContent(7, "<div id=\"customer-table-actions\"><a class=\"btn btn-falcon-default btn-sm\" href=\"formulario-personas\"><span class=\"fas fa-plus\" data-fa-transform=\"shrink-3 down-2\"></span><span class=\"d-none d-sm-inline-block ml-1\">Nuevo</span></a></div>\n            ");

            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "col");
            builder.OpenElement(10, "form");
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "row no-gutters");
            builder.AddMarkupContent(13, "<div class=\"col\"><input class=\"form-control form-control-sm\" type=\"text\" placeholder=\"Buscar...\"></div>\n                        ");

            builder.OpenElement(14, "div");
            // d-none together with d-md-block hides the department selector below Bootstrap's md
            // breakpoint and shows it from md up.
            builder.AddAttribute(15, "class", "col d-md-block d-none");
            builder.OpenElement(16, "select");
            builder.AddAttribute(17, "class", "custom-select custom-select-sm ml-2");

            builder.OpenElement(18, "option");
            builder.AddAttribute(19, "selected", "selected");
            builder.AddContent(20, "Filtrar Departamentos");
            builder.CloseElement();

            // Sequence numbers 21 to 23 repeat for each department, which the diff accepts because
            // the list length never changes.
            foreach (var department in Departments)
            {
                builder.AddMarkupContent(21, "\n                                ");
                builder.OpenElement(22, "option");
                builder.AddContent(23, department);
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(24, "\n    ");
            // Inserted as raw HTML after the header has closed, so names and organizations go in
            // verbatim. Any '<' or '&' in them would be parsed as markup.
            builder.AddMarkupContent(25, BuildEmployeeGrid());
            builder.CloseElement();
        }

        /// <summary>
        /// Produces a card body with one centered tile per employee, in array order. Each tile has
        /// a round photo, a linked name and an organization line.
        /// </summary>
        private static string BuildEmployeeGrid()
        {
            var markup = new StringBuilder("<div class=\"card-body bg-light p-0\"><div class=\"row no-gutters text-center fs--1\">");
            // The loop index picks the photo, numbered from one. Index 0 loads team/1.jpg and
            // index 23 loads team/24.jpg, so an image file must exist for every position.
            for (var i = 0; i < Employees.Length; i++)
            {
                var employee = Employees[i];
                if (i > 0)
                {
                    markup.Append("\n            ");
                }

                // The column classes give two tiles per row on small screens, three at md, four at
                // lg and six at xxl. With 24 employees, every row is full at each size.
                markup.Append("<div class=\"col-6 col-md-4 col-lg-3 col-xxl-2 mb-1\"><div class=\"bg-white p-3 h-100\"><a href=\"")
                    .Append(employee.Link)
                    .Append("\"><img class=\"img-thumbnail img-fluid rounded-circle mb-3 shadow-sm\" src=\"../assets/img/team/")
                    .Append(i + 1)
                    .Append(".jpg\" alt width=\"100\"></a>\n                    <h6 class=\"mb-1\"><a href=\"")
                    .Append(employee.Link)
                    .Append("\">")
                    .Append(employee.Name)
                    .Append("</a></h6>\n                    <p class=\"fs--2 mb-1\"><a class=\"text-700\" href=\"#!\">")
                    .Append(employee.Organization)
                    .Append("</a></p></div></div>");
            }
            // Closes the row and card-body divs from the builder's starting text.
            markup.Append("</div></div>");
            return markup.ToString();
        }
    }
}
