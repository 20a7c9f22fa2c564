/*
 * Renders a month view as a card with a month selector and a table of day cells, and shows a note
 * dialog over it when a cell is clicked. On initialization and on every month change, the range
 * held in startDate and endDate drives two builders: one fills days with the header weekday names,
 * and the other slices the range into rows of seven day entries in weeks. BuildRenderTree only
 * reads those lists and the displayModal flag, so the lists must be rebuilt before a render for a
 * new month to show. Clicking a cell sets the flag, either close button clears it, and each event
 * callback re-renders the component.
 */
using Microsoft.AspNetCore.Components;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace Brimezo.Client.BrimezoBlazor.Componentes.Calendario;
[Route("/calendario")]
public class Calendario : ComponentBase
{
    /// <summary>
    /// Shows the note dialog when true; OpenModal sets it, CloseModal clears it, and only rendering
    /// reads it.
    /// </summary>
    private bool displayModal = false;
    /// <summary>
    /// Month names in the current culture, filled once in OnInitialized; each becomes an option
    /// whose text is also the value sent to LoadCalendar.
    /// </summary>
    private List<string> monthNames = new List<string>();
    /// <summary>
    /// Header weekday names in column order, rebuilt by GenerateCalenderHead for each month.
    /// </summary>
    private List<string> days = new List<string>();
    /// <summary>
    /// Rows of the grid, each holding up to seven consecutive days, rebuilt by
    /// GenerateCalenderBody.
    /// </summary>
    private List<WeekClass> weeks = new List<WeekClass>();
    /// <summary>
    /// First day of the shown month; it starts at the current month when the component is created.
    /// </summary>
    private DateTime startDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
    /// <summary>
    /// Last day of the shown month, found as the first of the next month minus one day, e.g. for a
    /// 30-day month this gives day 30.
    /// </summary>
    private DateTime endDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1).AddMonths(1).AddDays(-1);

    /// <summary>
    /// Builds the card in three parts (a header with the selector, a body table and an empty
    /// footer), then appends the dialog after the card only while displayModal is true.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "card mb-3");
        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "card-header");
        __builder.OpenElement(4, "div");
        __builder.AddAttribute(5, "class", "row align-items-center");
        __builder.AddMarkupContent(6, "<div class=\"col\"><h5 class=\"mb-0\">Calendario</h5></div>\n            ");
        __builder.OpenElement(7, "div");
        __builder.AddAttribute(8, "class", "col-auto");
        __builder.OpenElement(9, "select");
        __builder.AddAttribute(10, "class", "form-control form-control-sm");
        // A change of the select calls LoadCalendar; because the options carry no value attribute,
        // the browser sends the option text, which is the month name LoadCalendar parses.
        __builder.AddAttribute<ChangeEventArgs>(11, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, LoadCalendar));
        foreach (var monthName in monthNames)
        {
            __builder.OpenElement(12, "option");
            __builder.AddAttribute(13, "selected", monthNames.IndexOf(monthName) + 1 == startDate.Month);
            __builder.AddContent(13, monthName);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(14, "\n    ");
        __builder.OpenElement(15, "div");
        __builder.AddAttribute(16, "class", "card-body border-top");
        __builder.OpenElement(17, "div");
        __builder.AddAttribute(18, "class", "table-responsive-sm");
        __builder.OpenElement(19, "table");
        __builder.AddAttribute(20, "class", "table table-striped table-bordered table-hover");
        __builder.OpenElement(21, "thead");
        __builder.AddAttribute(22, "class", "thead-dark");
        __builder.OpenElement(23, "tr");
        // One header cell per entry in days; because both days and every row start at the first of
        // the month, header column j and row column j always share a weekday.
        for (var i = 0; i < days.Count(); i++)
        {
            __builder.OpenElement(24, "th");
            __builder.AddContent(25, days[i]);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(26, "\n                ");
        __builder.OpenElement(27, "tbody");
        for (var week = 0; week < weeks.Count(); week++)
        {
            __builder.OpenElement(28, "tr");
            // Each row is iterated by its own count, because the last row can hold fewer than
            // seven cells.
            for (var wday = 0; wday < weeks[week].Dates.Count(); wday++)
            {
                // Copies the loop counters because a C# for loop variable is shared by all
                // iterations; without the copies every cell's click handler would see the final
                // values of week and wday.
                int wIndex = week;
                int dIndex = wday;
                __builder.OpenElement(29, "td");
                // Every cell opens the same dialog and hands its row and column to OpenModal.
                __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(30, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OpenModal(wIndex, dIndex)));
                __builder.OpenElement(31, "p");
                __builder.AddAttribute(32, "class", "text-primary text-center");
                __builder.AddContent(33, weeks[week].Dates[wday].DateValue);
                __builder.CloseElement();
                __builder.AddMarkupContent(34, "\n                                <br><br>\n                                ");
                __builder.OpenElement(35, "label");
                __builder.AddAttribute(36, "style", "color:#c00; font-weight:bold");
                __builder.AddContent(37, weeks[week].Dates[wday].Note);
                __builder.CloseElement();
                __builder.AddMarkupContent(38, "\n                                <br><br>                              \n                                ");
                __builder.OpenElement(39, "small");
                __builder.AddAttribute(40, "class", "text-muted text-center");
                // Prints the zero-based row and column of the cell, e.g. the 9th of a month is the
                // ninth entry, index 8, so it shows [1, 1].
                __builder.AddContent(41, "Num. Celda: [");
                __builder.AddContent(42, week);
                __builder.AddContent(43, ", ");
                __builder.AddContent(44, wday);
                __builder.AddContent(45, "]");
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(46, "\n    <div class=\"card-footer border-top text-right\"></div>");
        __builder.CloseElement();
        // The dialog is made visible by its inline display:block style whenever it is rendered, so
        // displayModal alone decides whether it appears, without any script.
        if (displayModal)
        {
            __builder.OpenElement(47, "div");
            __builder.AddAttribute(48, "class", "modal bd-example-modal-lg");
            __builder.AddAttribute(49, "tabindex", "-1");
            __builder.AddAttribute(50, "style", "display:block; background-color:rgba(10,10,10,.8);");
            __builder.AddAttribute(51, "role", "dialog");
            __builder.OpenElement(52, "div");
            __builder.AddAttribute(53, "class", "modal-dialog modal-lg");
            __builder.OpenElement(54, "div");
            __builder.AddAttribute(55, "class", "modal-content");
            __builder.OpenElement(56, "div");
            __builder.AddAttribute(57, "class", "modal-header");
            __builder.AddMarkupContent(58, "<h5 class=\"modal-title\">Crear Nota</h5>\n                    ");
            __builder.OpenElement(59, "button");
            __builder.AddAttribute(60, "type", "button");
            __builder.AddAttribute(61, "class", "close");
            __builder.AddAttribute(62, "data-dismiss", "modal");
            __builder.AddAttribute(63, "aria-label", "Close");
            // Both the header cross and the Cerrar button call CloseModal, which clears the flag;
            // the callback then re-renders the component without the dialog.
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(64, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Action(CloseModal)));
            __builder.AddMarkupContent(65, "<span class=\"font-weight-light\" aria-hidden=\"true\">&times;</span>");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(66, "\n                ");
            __builder.AddMarkupContent(67, "<div class=\"modal-body\"><div class=\"form-row\"><div class=\"col-sm-6\"><div class=\"form-group\"><label for=\"fechainicio\">Fecha de Inicio</label>\n                                <input class=\"form-control\" id=\"fecha_inicio\" type=\"date\"></div></div>\n                        <div class=\"col-sm-6\"><div class=\"form-group\"><label for=\"fechafinal\">Fecha Final</label>\n                                <input class=\"form-control\" id=\"fecha_final\" type=\"date\"></div></div>\n                        <div class=\"col-sm-12\"><div class=\"form-group\"><label for=\"nota\">Nota</label>\n                                <input class=\"form-control\" id=\"nota\" placeholder=\"Nota\" type=\"text\"></div></div></div></div>\n                ");
            __builder.OpenElement(68, "div");
            __builder.AddAttribute(69, "class", "modal-footer");
            __builder.OpenElement(70, "button");
            __builder.AddAttribute(71, "type", "button");
            __builder.AddAttribute(72, "class", "btn btn-sm btn-secondary");
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(73, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Action(CloseModal)));
            __builder.AddContent(74, "Cerrar");
            __builder.CloseElement();
            __builder.AddMarkupContent(75, "\n                    ");
            __builder.AddMarkupContent(76, "<button type=\"button\" class=\"btn btn-sm btn-primary\">Guardar</button>");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
    }

    /// <summary>
    /// Runs once before the first render, so the lists are already filled when BuildRenderTree
    /// first reads them.
    /// </summary>
    protected override void OnInitialized()
    {
        // MonthGenitiveNames has a thirteenth slot that is empty in twelve-month calendars;
        // dropping empty names leaves one entry per month.
        monthNames = CultureInfo.CurrentCulture.DateTimeFormat.MonthGenitiveNames.Where(m => !string.IsNullOrEmpty(m)).ToList();

        GenerateCalenderHead();
        GenerateCalenderBody();
    }

    /// <summary>
    /// Maps the chosen month name to a month number, sets the range to that month of the current
    /// year and rebuilds header and body; the component re-renders after this handler returns.
    /// </summary>
    private void LoadCalendar(ChangeEventArgs e)
    {
        // ParseExact with format MMMM and a null provider uses the current culture, so a month
        // name parses to its month number, e.g. the third name gives 3; text it cannot parse
        // throws FormatException.
        var indexmes = DateTime.ParseExact(e.Value.ToString(), "MMMM", null).Month;
        startDate = new DateTime(DateTime.Now.Year, indexmes, 1);
        endDate = new DateTime(DateTime.Now.Year, indexmes, 1).AddMonths(1).AddDays(-1);
        GenerateCalenderHead();
        GenerateCalenderBody();
    }




    /// <summary>
    /// Walks every date from startDate to endDate, records each weekday name and keeps the distinct
    /// names in first-seen order, so the header starts on the weekday of the first of the month and
    /// holds seven names for any month of 28 days or more.
    /// </summary>
    private void GenerateCalenderHead()
    {
        List<string> target = new List<string>();

        for (DateTime date = startDate; date <= endDate; date = date.AddDays(1))
        {            
            target.Add(date.ToString("dddd"));
        }
        days = target.Distinct().ToList();
    }



    /// <summary>
    /// Slices the range into rows of seven consecutive days. A counter flushes the pending list as
    /// a row each time it reaches seven, and on the last day the remaining list is flushed as the
    /// final row. Example: a 31-day month gives totalDays 30; rows are flushed after days 7, 14, 21
    /// and 28, and on day 31, where i equals 30, the last row holds days 29 to 31, for five rows in
    /// all.
    /// </summary>
    private void GenerateCalenderBody()
    {
        weeks = new List<WeekClass>();
        int cont = 0;
        var weekcheck = new WeekClass();
        List<DayEvent> target = new List<DayEvent>();
        // Whole days between the first and last date, which is one less than the month length, so
        // it equals i exactly on the last day.
        var totalDays = endDate.Subtract(startDate).TotalDays;
        int i = 0;

        for (DateTime date = startDate; date <= endDate; date = date.AddDays(1))
        {
            cont++;
            // Each entry stores its date as day, abbreviated month and year, plus its weekday
            // name, both formatted in the current culture.
            target.Add(new DayEvent { DateValue = date.ToString("dd-MMM-yyyy"), DayName = date.ToString("dddd")});
            if (cont == 7)
            {
                weekcheck = new WeekClass();
                weekcheck.Dates = target;
                weeks.Add(weekcheck);
                target = new List<DayEvent>();
                cont = 0;
            }
            // Flushes the partial final row; the break ends the loop on the last day.
            if (i == totalDays)
            {
                weekcheck = new WeekClass();
                weekcheck.Dates = target;
                weeks.Add(weekcheck);
                break;
            }
            i++;
        }
    }
    private void CloseModal()
    {
        displayModal = false;
    }

    /// <summary>
    /// Only raises the flag; the event callback re-renders the component afterwards, and that
    /// render shows the dialog.
    /// </summary>
    public async Task OpenModal(int wIndex, int dIndex)
    {
            displayModal = true;
    }

}
