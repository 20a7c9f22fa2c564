/*
 * An InvalidOperationException subtype with a read-only RawModelJson, which AiImageAudit copies
 * into the audit record when it catches this exception.
 */
using System;

namespace Brimezo.Server.Services.Ocr;

// Conserva la salida cruda del modelo cuando la deserialización tipada falla.
public class AiModelResponseException : InvalidOperationException
{
    public string RawModelJson { get; }

    public AiModelResponseException(string message, string rawModelJson, Exception innerException = null)
        : base(message, innerException) => RawModelJson = rawModelJson;
}
