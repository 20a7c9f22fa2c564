using System.Security.Cryptography;
using System.Text;

namespace Brimezo.Server.Services.Impresion;

/// <summary>
/// Códigos de vinculación, tokens y huellas de las credenciales del agente de impresión.
/// El servidor guarda solo la huella (SHA-256 en hexadecimal, 64 caracteres) de los tokens y
/// claves de sondeo; el valor en claro se entrega una sola vez.
/// </summary>
public static class SecretosAgente
{
    /// <summary>Sin 0/O ni 1/I/L, para que el código se pueda dictar y teclear sin confusión.</summary>
    private const string Alfabeto = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";
    private const int LargoCodigo = 8;

    /// <summary>Código corto de ocho caracteres que el agente muestra en su pantalla.</summary>
    public static string NuevoCodigo()
    {
        var codigo = new char[LargoCodigo];
        for (int i = 0; i < codigo.Length; i++)
            codigo[i] = Alfabeto[RandomNumberGenerator.GetInt32(Alfabeto.Length)];
        return new string(codigo);
    }

    /// <summary>"ABCD2345" se muestra como "ABCD-2345".</summary>
    public static string FormatearCodigo(string codigo) =>
        codigo.Length == LargoCodigo ? codigo[..4] + "-" + codigo[4..] : codigo;

    /// <summary>
    /// Quita espacios y guiones y pasa a mayúsculas; devuelve null si lo que queda no es un
    /// código de ocho caracteres del alfabeto.
    /// </summary>
    public static string? NormalizarCodigo(string? codigo)
    {
        if (string.IsNullOrWhiteSpace(codigo)) return null;
        string limpio = new string(codigo.Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray())
            .ToUpperInvariant();
        return limpio.Length == LargoCodigo && limpio.All(c => Alfabeto.Contains(c)) ? limpio : null;
    }

    /// <summary>32 bytes aleatorios en hexadecimal (64 caracteres).</summary>
    public static string NuevoToken() =>
        Convert.ToHexString(RandomNumberGenerator.GetBytes(32));

    /// <summary>Huella SHA-256 del valor, en hexadecimal; un valor nulo da la huella de "".</summary>
    public static string Hash(string? valor) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(valor ?? string.Empty)));
}
