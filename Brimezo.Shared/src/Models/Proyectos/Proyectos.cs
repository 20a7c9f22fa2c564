/*
 * Models a project tree. A Proyecto points to a PlantillaProyecto, whose stages come through
 * PlantillaEtapas rows; each Etapa holds Tareas, each Tarea holds Actividades, and an Entrega
 * hangs off an Actividad or a Proyecto. Several classes expose a read-only EstadoparaProyectos
 * that passes their own dates to EstadoCalculator.Calcular on every read, and Etapa.Progreso
 * averages the Progreso of its Tareas. Tarea keeps a TareaHistorial trail and reaches its
 * employees through TareaEmpleadosAsignados join rows. Every entity here except the two join
 * classes carries an InquilinoId.
 */
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.Nomina;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Brimezo.Shared.Models.Proyectos
{
    public class Proyecto
    {
        [Key]
        public Guid ProyectoId { get; set; }
        public Guid InquilinoId { get; set; }
        public string Nombre { get; set; }
        public DateTime? FechaInicio { get; set; }
        public DateTime? FechaFinal { get; set; }
        public DateTime? FechadeTermino { get; set; }
        /// <summary>
        /// Activo starts false, so a new Proyecto is inactive until it is set.
        /// </summary>
        public bool Activo { get; set; } = false;
        /// <summary>
        /// Has no setter, so it is recomputed on every read from FechaInicio, FechaFinal and
        /// FechadeTermino, passed in that order.
        /// </summary>
        public EstadoparaProyectos EstadoparaProyectos { get => EstadoCalculator.Calcular(FechaInicio, FechaFinal, FechadeTermino); }
        public Guid Img_Proyecto { get; set; }
        public string Descripcion { get; set; }

        public Guid ClienteId { get; set; }
        public virtual Cliente Cliente { get; set; }

        public Guid EmpleadoId { get; set; }
        public virtual Empleado Empleado { get; set; }

        /// <summary>
        /// Referencia a la plantilla del proyecto.
        /// </summary>
        public Guid PlantillaProyectoId { get; set; }
        public virtual PlantillaProyecto PlantillaProyecto { get; set; }
    }

    /// <summary>
    /// Template of stages. Its Etapas are reached only through the PlantillaEtapas join list, which
    /// starts empty rather than null.
    /// </summary>
    public class PlantillaProyecto
    {
        [Key]
        public Guid PlantillaProyectoId { get; set; }
        public Guid InquilinoId { get; set; }
        public string Nombre { get; set; }

        public virtual List<PlantillaEtapas> PlantillaEtapas { get; set; } = new List<PlantillaEtapas>();

    }


    /// <summary>
    /// Stage of work with assigned hours, a responsible Empleado and its Tareas; through
    /// PlantillaEtapas it can appear in many templates.
    /// </summary>
    public class Etapa
    {
        [Key]
        public Guid EtapaId { get; set; }
        public Guid InquilinoId { get; set; }
        public string Nombre { get; set; }
        public int ClaveEtapa { get; set; }
        public string Descripcion { get; set; }
        public decimal HorasAsignadas { get; set; }

        /// <summary>
        /// Average of the Tareas' Progreso, computed fresh on each read. For example, three tasks
        /// at 100, 50 and 0 sum to 150 and give 50, and a null Tareas collection gives 0.
        /// </summary>
        public decimal Progreso
        {
            get
            {
                decimal temp = 0;
                if (Tareas == null)
                {
                    temp = 0;
                }
                else
                {
                    foreach (var item in Tareas)
                    {
                        temp += item.Progreso;
                    }
                    // Guarding on a nonzero sum keeps an empty collection from dividing by a Count
                    // of 0. A non-empty set whose tasks all sit at 0 also returns 0 without
                    // dividing.
                    if (temp != 0) temp = temp / Tareas.Count;
                }


                return temp;
            }
        }



        public Guid EmpleadoId { get; set; }
        public virtual Empleado Empleado { get; set; }

        /// <summary>
        /// Unlike PlantillaProyecto.PlantillaEtapas, neither collection here is initialized, so
        /// both can be null; Progreso checks Tareas for that case.
        /// </summary>
        public virtual List<PlantillaEtapas> PlantillaEtapas { get; set; }
        public virtual ICollection<Tarea> Tareas { get; set; }

    }


    /// <summary>
    /// Unit of work inside an Etapa. Its lifecycle is tracked by Estado, the assignment, due and
    /// completion dates, the account ids of its creator and last editor, and TareaHistorial
    /// entries.
    /// </summary>
    public class Tarea
    {
        public Guid TareaId { get; set; }
        public Guid InquilinoId { get; set; }
        public string Nombre { get; set; }
        public int NumerodeTarea { get; set; }
        public DateTime? FechaInicio { get; set; }
        public DateTime? FechaFinal { get; set; }
        public decimal HorasAsignadas { get; set; }
        public string Descripcion { get; set; }

        public bool AceptarTarea { get; set; }
        public bool AsignarHoras { get; set; }

        public bool Autorizada { get; set; }

        /// <summary>
        /// Si true, la tarea depende de que otras tareas de la misma etapa se completen primero.
        /// </summary>
        public bool Es_Dependiente { get; set; }

        /// <summary>
        /// Porcentaje de avance de la tarea (0-100).
        /// </summary>
        public decimal Progreso { get; set; }

        /// <summary>
        /// Estado actual del flujo de vida de la tarea.
        /// </summary>
        public EstadoTarea Estado { get; set; }

        /// <summary>
        /// Prioridad de la tarea para organizar la ejecución del proyecto.
        /// </summary>
        public PrioridadTarea Prioridad { get; set; }

        // --- Fechas del flujo de vida ---

        /// <summary>Fecha en la que la tarea se le asignó al empleado responsable.</summary>
        public DateTime? FechaAsignacion { get; set; }
        /// <summary>Fecha límite comprometida para completar la tarea.</summary>
        public DateTime? FechaVencimiento { get; set; }
        /// <summary>Fecha real en que la tarea fue marcada como completada.</summary>
        public DateTime? FechaCompletada { get; set; }

        // --- Auditoría de cuenta ---

        /// <summary>Id de la cuenta (PersonalAuthenticatedUsers) que creó la tarea.</summary>
        public string? CreadoPorUserId { get; set; }
        /// <summary>Id de la cuenta (PersonalAuthenticatedUsers) que realizó la última modificación.</summary>
        public string? UltimaModificacionPorUserId { get; set; }

        /// <summary>
        /// Motivo capturado cuando el empleado marca la tarea como bloqueada.
        /// </summary>
        public string? MotivoBloqueo { get; set; }

        /// <summary>
        /// Recomputed on every read from FechaInicio, FechaVencimiento and FechaFinal, in that
        /// order. Unlike Proyecto, the second argument is the due date, and FechaCompletada is not
        /// passed.
        /// </summary>
        public EstadoparaProyectos EstadoparaProyectos { get => EstadoCalculator.Calcular(FechaInicio, FechaVencimiento, FechaFinal); }

        public Guid EtapaId { get; set; }
        public virtual Etapa Etapa { get; set; }

        public Guid? AspNetUserId { get; set; }



        //* ONE TO MANY * 1-1.......N actividades a 1 Tarea
        public virtual ICollection<Actividad> Actividad { get; set; }
        /// <summary>
        /// Join rows to the assigned employees. The list starts empty, so callers can add to it
        /// without a null check.
        /// </summary>
        public virtual List<TareaEmpleadosAsignados> EmpleadosAsignados { get; set; } = new List<TareaEmpleadosAsignados>();

        /// <summary>Cada flujo de vida queda registrado mediante eventos para trazabilidad de autorización.</summary>
        public virtual ICollection<TareaHistorial> Historial { get; set; } = new List<TareaHistorial>();

        /// <summary>
        /// Not persisted, so it holds only what code sets in memory after loading.
        /// </summary>
        [NotMapped]
        public string? QuienAutorizoNombre { get; set; }
    }


    /// <summary>
    /// One event in a Tarea's history: the account that caused it, the kind of event, the previous
    /// and new values as text, an optional comment and the time.
    /// </summary>
    public class TareaHistorial
    {
        [Key]
        public Guid TareaHistorialId { get; set; }
        public Guid InquilinoId { get; set; }
        public Guid TareaId { get; set; }

        /// <summary>Id de la cuenta (PersonalAuthenticatedUsers) que originó el evento.</summary>
        public string UsuarioId { get; set; } = null!;
        public TipoEventoTarea TipoEvento { get; set; }
        public string? ValorAnterior { get; set; }
        public string? ValorNuevo { get; set; }
        public string? Comentario { get; set; }
        /// <summary>
        /// Defaults to local DateTime.Now at construction, not UTC.
        /// </summary>
        public DateTime Fecha { get; set; } = DateTime.Now;

        public virtual Tarea Tarea { get; set; } = null!;
    }


    /// <summary>
    /// Piece of work under a Tarea, done by one Empleado, which can have several Entregas.
    /// </summary>
    public class Actividad
    {
        public Guid? ActividadId { get; set; }
        public Guid InquilinoId { get; set; }
        public string Nombre { get; set; }
        public int NumerodeActividad { get; set; }
        public DateTime? FechaInicio { get; set; }
        public DateTime? FechaFinal { get; set; }
        public DateTime HoraAcumuladas { get; set; }
        public bool Realizada { get; set; }
        public string Descripcion { get; set; }
        public string Comentarios { get; set; }

        /// <summary>
        /// Passes null as the second date, so only FechaInicio and FechaFinal feed the calculation.
        /// </summary>
        public EstadoparaProyectos EstadoparaProyectos { get => EstadoCalculator.Calcular(FechaInicio, null, FechaFinal); }

        public bool UsodeVehiculo { get; set; }

        public Guid EmpleadoId { get; set; }
        public virtual Empleado Empleado { get; set; }

        public Guid TareaId { get; set; }
        public virtual Tarea Tarea { get; set; }

        public virtual ICollection<Entrega> Entregas { get; set; }

    }



    /// <summary>
    /// A delivery tied to an Empleado and a Cliente, and optionally to an Actividad, a Proyecto, a
    /// purchase Carrito and a Direccion. It also carries signatures as file ids, start and end
    /// times, and odometer readings.
    /// </summary>
    public class Entrega
    {
        public Guid EntregaId { get; set; }
        public Guid InquilinoId { get; set; }
        public string? Nombre { get; set; }
        public string? Descripcion { get; set; }
        public string? Comentarios { get; set; }
        public string? NombreRecibe { get; set; }
        /// <summary>
        /// Both signatures are stored as nullable file ids, not as image data.
        /// </summary>
        public Guid? FirmaAlmacenArchivoId { get; set; }
        public Guid? FirmaInstaladorArchivoId { get; set; }
        /// <summary>
        /// MaterialAplicado starts false.
        /// </summary>
        public bool MaterialAplicado { get; set; } = false;

        public DateTime? FechaInicio { get; set; }
        public DateTime? FechaFinal { get; set; }
        public DateTime HoradeInicio { get; set; }
        public DateTime HoraFinal { get; set; }
        public DateTime? FechadeTermino { get; set; }
        public DateTime? FechaparaEntrega { get; set; }

        /// <summary>
        /// Passes FechaparaEntrega as the second date when it is set and falls back to FechaFinal
        /// otherwise; for example, with FechaparaEntrega null, FechaFinal is passed. FechadeTermino
        /// is always the third date.
        /// </summary>
        public EstadoparaProyectos EstadoparaProyectos { get => EstadoCalculator.Calcular(FechaInicio, FechaparaEntrega ?? FechaFinal, FechadeTermino); }

        public double KilometrajeInicial { get; set; }
        public double KilometrajeFinal { get; set; }
        /// <summary>
        /// DistancaRecorrida is stored on its own; nothing in this class derives it from
        /// KilometrajeFinal minus KilometrajeInicial.
        /// </summary>
        public double DistancaRecorrida { get; set; }

        //* ONE TO MANY * 1- 1..N

        public Guid EmpleadoId { get; set; }
        public virtual Empleado Empleado { get; set; }

        // ONE TO ONE * 1- 1 
        public Guid ClienteId { get; set; }
        public virtual Cliente Cliente { get; set; }

        //MANY TO ONE * N  -  1

        /// <summary>Cuando viene del módulo de compras (Orden en Purchase), CarritoId se conserva como origen histórico.</summary>
        public Guid? CarritoId { get; set; }
        public virtual Brimezo.Shared.Models.ConfigProducto.Carrito? Carrito { get; set; }
        /// <summary>Cuando viene del módulo de compras, la entrega es parcial y DireccionId es obligatorio.</summary>
        public Guid? DireccionId { get; set; }
        public virtual Direccion? Direccion { get; set; }

        /// <summary>
        /// ProyectoId and ActividadId are both nullable, so an Entrega can hang off either one,
        /// both or neither.
        /// </summary>
        public Guid? ProyectoId { get; set; }
        public Guid? ActividadId { get; set; }
        public virtual Actividad Actividad { get; set; }
        public virtual Proyecto Proyecto { get; set; }


    }

    /// <summary>
    /// Join row that pairs one Tarea with one Empleado, so a task can list many employees and an
    /// employee can have many tasks.
    /// </summary>
    public class TareaEmpleadosAsignados
    {
        public Guid TareaId { get; set; }
        public Guid EmpleadoId { get; set; }
        public virtual Empleado Empleado { get; set; }
        public virtual Tarea Tarea { get; set; }
    }
}
