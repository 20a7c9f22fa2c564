/*
 * Pairs a project template with its stages, which may be null.
 */
using Brimezo.Shared.Models.Proyectos;
using System.Collections.Generic;

namespace Brimezo.Shared.DTOs
{
    public class PlantillaDetalleDTO
    {
        public PlantillaProyecto PlantillaProyecto { get; set; }
        public List<Etapa>? Etapas { get; set; }
    }
}
