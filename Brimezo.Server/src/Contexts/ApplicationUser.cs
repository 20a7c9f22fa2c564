/*
 * Identity user extended with name parts, a profile photo id, lifecycle dates, an active flag and
 * links to its tenant and client; the audit context never audits this type.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Brimezo.Shared.Models.Configuraciones;
using System;

namespace Brimezo.Server.Contexts
{
    public class ApplicationUser : IdentityUser
    {
        public string Nombre { get; set; }
    public string ApellidoPaterno { get; set; }
    public string ApellidoMaterno { get; set; }
    public Guid FotodePerfil { get; set; }
        public DateTime? FechadeCreacion { get; set; }
        public DateTime? FechadeModificacion { get; set; }
        public DateTime? FechadeBaja { get; set; }
        public bool EsActivo { get; set; }
        /// <summary>
        /// The audit takes the tenant from the InquilinoId claim, not from this navigation.
        /// </summary>
        public virtual Inquilino Inquilino { get; set; }
        // Cliente que representa a este usuario
        public virtual Brimezo.Shared.Models.ClienteModel.Cliente Cliente { get; set; }
    }
}
