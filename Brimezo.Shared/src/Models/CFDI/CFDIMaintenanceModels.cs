/*
 * Kinds and states of maintenance jobs. Kind starts at 1, so a default value of 0 is no defined
 * kind, while state 0 is Queued.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;

namespace Brimezo.Shared.Models.CFDI;

public enum CFDIMaintenanceKind
{
    RebuildMetadata = 1,
    BackfillPagoLinks = 2,
    DetectIntegrityIssues = 3,
    ConsultSatCancelStatus = 4
}

public enum CFDIMaintenanceState
{
    Queued = 0,
    Processing = 1,
    Succeeded = 2,
    Failed = 3
}
