/*
 * Join row that links a PlantillaProyecto to an Etapa by the pair of ids, so a template can hold
 * many stages and a stage can sit in many templates.
 */
using System;

namespace Brimezo.Shared.Models.Proyectos
{
    public class PlantillaEtapas
    {
        public Guid PlantillaProyectoId { get; set; }
        public Guid EtapaId { get; set; }

        public virtual PlantillaProyecto? PlantillaProyecto { get; set; }
        public virtual Etapa? Etapa { get; set; }

    }
}
