/*
 * The server's BravoTro signing key. It is read from the PEM file named by BravoTro:SigningKeyPath
 * (by default under the user's local application data, outside the repository) and made there on
 * first use when the file is absent. Device policies are serialized with PolicyCodec's options and
 * signed with RSA-PSS SHA-256 over those exact bytes, which is what VerifiedDevicePolicy.Verify
 * checks on the device.
 */
using System.Security.Cryptography;
using System.Text.Json;
using BravoTro.Core;

namespace Brimezo.Server.Services.BravoTro;

public class FirmaPoliticasBravoTro
{
    private readonly Lazy<RSA> clave;
    private readonly Lock candado = new();

    public FirmaPoliticasBravoTro(IConfiguration configuration)
    {
        string ruta = configuration["BravoTro:SigningKeyPath"];
        if (string.IsNullOrWhiteSpace(ruta))
            ruta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Brimezo", "bravotro-signing-key.pem");
        // El canal del entorno: el piloto de BravoTro solo se vincula con Development.
        Canal = Enum.TryParse(configuration["BravoTro:Canal"], out ReleaseChannel canal) ? canal : ReleaseChannel.Development;
        clave = new Lazy<RSA>(() => Cargar(ruta));
    }

    public ReleaseChannel Canal { get; }

    /// <summary>Los primeros 16 caracteres hexadecimales del SHA-256 de la clave pública.</summary>
    public string ClaveId => Convert.ToHexString(SHA256.HashData(clave.Value.ExportSubjectPublicKeyInfo()))[..16];

    public string ClavePublicaPem => clave.Value.ExportSubjectPublicKeyInfoPem();

    public SignedPolicy Firmar(DevicePolicy politica)
    {
        byte[] carga = JsonSerializer.SerializeToUtf8Bytes(politica, PolicyCodec.CreateOptions());
        byte[] firma;
        lock (candado)
            firma = clave.Value.SignData(carga, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        return new SignedPolicy(Convert.ToBase64String(carga), Convert.ToBase64String(firma));
    }

    private static RSA Cargar(string ruta)
    {
        if (File.Exists(ruta))
        {
            RSA guardada = RSA.Create();
            guardada.ImportFromPem(File.ReadAllText(ruta));
            return guardada;
        }
        RSA rsa = RSA.Create(3072);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ruta))!);
        var opciones = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows()) opciones.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        using (var archivo = new StreamWriter(ruta, opciones))
            archivo.Write(rsa.ExportPkcs8PrivateKeyPem());
        return rsa;
    }
}
