/*
 * Reports counts of orphaned and duplicated records between SQL and MongoDB, each with a Guid
 * sample list that starts empty.
 */
using System;
using System.Collections.Generic;

namespace Brimezo.Shared.DTOs;

public class CFDIIntegrityReport
{
    public DateTime GeneradoEn { get; set; }
    public int OrfanosSqlSinMongo { get; set; }
    public int OrfanosMongoSinSql { get; set; }
    public int DuplicadosSql { get; set; }
    public int DuplicadosMongo { get; set; }
    public List<Guid> MuestraOrfanosSqlSinMongo { get; set; } = new();
    public List<Guid> MuestraOrfanosMongoSinSql { get; set; } = new();
    public List<Guid> MuestraDuplicadosSql { get; set; } = new();
    public List<Guid> MuestraDuplicadosMongo { get; set; } = new();
}
