/*
 * Registers AutoMapper maps from each entity type onto the same type, so one instance's values can
 * be copied onto another. For products, projects, stages and activities, the listed members are
 * skipped, so the destination keeps its own values for them.
 */
using AutoMapper;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.Configuraciones;
using Brimezo.Shared.Models.ConfigProducto;
using Brimezo.Shared.Models.Nomina;
using Brimezo.Shared.Models.Ordenes;
using Brimezo.Shared.Models.Proyectos;

namespace Brimezo.Server.Helpers
{
    public class AutomapperPerfiles : Profile
    {
        public AutomapperPerfiles()
        {

            CreateMap<Cliente, Cliente>();
            CreateMap<TipodeProducto, TipodeProducto>();
            // Impuestos and ListaPrecios are never copied; a mapped-onto Producto keeps its
            // existing tax and price lists.
            CreateMap<Producto, Producto>()
                .ForMember(x => x.Impuestos, option => option.Ignore())
                .ForMember(x => x.ListaPrecios, option => option.Ignore());
            CreateMap<PolizaContable, PolizaContable>();
            CreateMap<Tarea, Tarea>();
            CreateMap<Empleado, Empleado>();
            CreateMap<PlantillaProyecto, PlantillaProyecto>();
            // Cliente, Empleado and PlantillaProyecto are not copied from the source.
            CreateMap<Proyecto, Proyecto>()
                .ForMember(x => x.Cliente, o => o.Ignore())
                .ForMember(x => x.Empleado, o => o.Ignore())
                .ForMember(x => x.PlantillaProyecto, o => o.Ignore()); ;
            CreateMap<Etapa, Etapa>()
                .ForMember(x => x.Empleado, o => o.Ignore())
                .ForMember(x => x.PlantillaEtapas, o => o.Ignore())
                .ForMember(x => x.Tareas, o => o.Ignore()); ;
            CreateMap<Actividad, Actividad>()
                .ForMember(x => x.Empleado, o => o.Ignore())
                .ForMember(x => x.Tarea, o => o.Ignore())
                .ForMember(x => x.Entregas, o => o.Ignore());
        }
    }
}
