/*
 * Carries a project template for editing, with its stages split into those selected for it and
 * those not selected.
 */
using Brimezo.Shared.Models.Proyectos;
using System.Collections.Generic;

namespace Brimezo.Shared.DTOs
{
    public class PlantillaActualizacionDTO
    {
        public PlantillaProyecto PlantillaProyecto { get; set; }
        public List<Etapa> EtapaSeleccionadas { get; set; }
        public List<Etapa> EtapaNoSeleccionadas { get; set; }
    }
}
