/*
 * Groups a Cliente model with its Direccion and Contacto lists for update and detail payloads, or
 * with configuration Concepto entries.
 */
using Brimezo.Shared.Models;
using Brimezo.Shared.Models.ClienteModel;
using System.Collections.Generic;

namespace Brimezo.Shared.DTOs;

public class ClienteActualizacionDTO
{
    public Cliente Cliente { get; set; }
    public List<Direccion> Direccion { get; set; }
    public List<Contacto> Contacto { get; set; }
}

public class ClienteConfiguracionAjuste
{
    public Cliente Cliente { get; set; }
    public List<Models.Configuraciones.Concepto> Conceptos { get; set; }
}

public class ClientesDetallesDTO
{
    public Cliente Cliente { get; set; }
    public List<Direccion> Direccion { get; set; }
    public List<Contacto> Contacto { get; set; }
    /// <summary>
    /// Only Documentos starts empty; the Direccion and Contacto lists in these classes stay null
    /// unless set.
    /// </summary>
    public List<ClienteDocumentoDTO> Documentos { get; set; } = new();
}
