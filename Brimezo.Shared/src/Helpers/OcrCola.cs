/*
 * Holds the conventions that the API and the OCR worker nodes must agree on: the queue name
 * derived from a machine name, the heartbeat age after which a node counts as dead, the age after
 * which a job still marked as processing counts as orphaned, and the maximum number of attempts.
 * Preferido uses EstaVivo to choose, among the live nodes whose Ollama is healthy, the one with
 * the best benchmark.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Brimezo.Shared.Models.Ocr;

namespace Brimezo.Shared.Helpers;

/// <summary>
/// Convenciones compartidas entre la API (que decide a cual cola poner cada trabajo y sabe
/// reasignar los varados) y los nodos OCR (que se suscriben a su cola propia y se anuncian
/// mediante heartbeat). Centralizarlo evita que un cambio en el nombre de la cola rompa la
/// comunicacion entre los dos programas que ya estan desplegados.
/// </summary>
public static class OcrCola
{
    /// <summary>Un nodo se considera caido si no reporta en este tiempo.</summary>
    public const int HeartbeatFrescoSegundos = 90;

    /// <summary>
    /// Un trabajo "Procesando" mas viejo que esto se da por huerfano aunque el heartbeat del
    /// nodo siga fresco.
    /// </summary>
    public const int ProcesandoHuerfanoMinutos = 15;

    public const int MaxIntentos = 3;

    public const string PrefijoCola = "ocr_";

    /// <summary>
    /// A null or blank name gives the fixed queue "ocr_nodo". Any other name is trimmed and
    /// lowercased, and every character outside a-z and 0-9 becomes '_'. For example, " OCR-Node 01
    /// " gives "ocr_ocr_node_01".
    /// </summary>
    public static string NombreCola(string? machineName)
    {
        var sb = new StringBuilder(PrefijoCola);
        var m = (machineName ?? "").Trim().ToLowerInvariant();
        foreach (var c in m)
        {
            // Characters are added only while the builder is shorter than 50, so a queue name
            // never exceeds 50 characters, counting the prefix.
            if (sb.Length >= 50) break;
            sb.Append(c is >= 'a' and <= 'z' || c is >= '0' and <= '9' ? c : '_');
        }
        return sb.Length == PrefijoCola.Length ? "ocr_nodo" : sb.ToString();
    }

    /// <summary>
    /// The comparison is strict, so a heartbeat exactly 90 seconds old counts as dead. Both times
    /// must be in UTC and should come from the same clock, which is why the caller passes the
    /// database time.
    /// </summary>
    public static bool EstaVivo(OcrNode? nodo, DateTime dbNowUtc)
    {
        return nodo != null && nodo.LastHeartbeatUtc > dbNowUtc.AddSeconds(-HeartbeatFrescoSegundos);
    }

    /// <summary>
    /// De entre los nodos vivos y con el Ollama sano, el mas rapido por benchmark. Sin
    /// benchmark cuenta como el mas lento; el nombre de la maquina desempata.
    /// </summary>
    public static OcrNode? Preferido(IEnumerable<OcrNode>? nodos, DateTime dbNowUtc)
    {
        if (nodos == null) return null;
        // An empty or fully filtered list gives null. Example: A with 12.5 s, B with no benchmark
        // and C with 8 s gives C. If only B and a node "b2" with no benchmark remain, the names
        // decide, ignoring case.
        return nodos
            .Where(n => EstaVivo(n, dbNowUtc) && n.OllamaHealthy)
            .OrderBy(n => n.BenchmarkSeconds ?? double.MaxValue)
            .ThenBy(n => n.MachineName, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();
    }
}
