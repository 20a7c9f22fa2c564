/*
 * SAT product/service key catalogue (c_ClaveProdServ) with its division, group and the similar
 * words used for searching.
 */
namespace Brimezo.Shared.Models.Sat
{
    public class Claveprodserv
    {
        public Guid ClaveprodservId { get; set; }
        public string? ClaveProdServ { get; set; }
        public string? Descripcion { get; set; }
        public string? Division { get; set; }
        public string? Grupo { get; set; }
        public string? PalabrasSimilares { get; set; }
    }
}
