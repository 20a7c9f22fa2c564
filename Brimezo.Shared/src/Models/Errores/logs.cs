/*
 * Maps one log entry with its message, template, level, time, exception and properties text, plus
 * optional tenant, client and user ids to filter by.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Brimezo.Shared.Models.Errores
{
    public class Logs
    {
        [Key]
        public int Id { get; set; }
        public string? Message { get; set; }
        public string? MessageTemplate { get; set; }
        public string? Level { get; set; }
        public DateTime TimeStamp { get; set; }
        public string? Exception { get; set; }
        public string? Properties { get; set; }
        public Guid? InquilinoId { get; set; }
        public Guid? ClienteId { get; set; }
        public string? UserId { get; set; }
    }
}
