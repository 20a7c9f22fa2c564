/*
 * Tests BravoTro.Core and BravoTro.Installation. Policies and release catalogs are signed here
 * with one RSA key created per run and serialized with PolicyCodec's options, then checked by the
 * verifiers. Setup plans are built from verified policies. The Development bundle produced by the
 * BravoTro.Windows build is installed into a temporary folder and verified. A self-signed server
 * certificate is matched against its host. Clave, Inquilino, Equipo and Ahora are static, so every
 * document signed in a run shares one key, tenant, device and reference time.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using BravoTro.Core;
using BravoTro.Installation;

namespace Brimezo.Tests.BravoTro;

public class BravoTroTests
{
    private static readonly RSA Clave = RSA.Create(2048);
    private static readonly Guid Inquilino = Guid.NewGuid(), Equipo = Guid.NewGuid();
    private static readonly DateTimeOffset Ahora = DateTimeOffset.UtcNow;

    /// <summary>
    /// Signs exactly the UTF-8 bytes that become the base64 payload, with SHA-256 and PSS padding.
    /// Any change to the payload text therefore no longer matches the signature.
    /// </summary>
    private static (string Payload, string Firma) Firmar(object contenido)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(contenido, PolicyCodec.CreateOptions());
        return (Convert.ToBase64String(payload), Convert.ToBase64String(Clave.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pss)));
    }

    private static SignedPolicy Politica(Module[] modulos, DeviceRole? aprobado = null)
    {
        // Valid from five minutes before Ahora to one hour after, so verifying at Ahora falls
        // inside the window. Cashier and RestaurantServer are the allowed roles, and ApprovedRole
        // stays null unless given.
        var (payload, firma) = Firmar(new DevicePolicy(1, Inquilino, Equipo, ReleaseChannel.Development, Ahora.AddMinutes(-5), Ahora.AddHours(1),
            modulos, [DeviceRole.Cashier, DeviceRole.RestaurantServer], ApprovedRole: aprobado));
        return new SignedPolicy(payload, firma);
    }

    private static VerifiedDevicePolicy Verificar(SignedPolicy politica) =>
        VerifiedDevicePolicy.Verify(politica, Clave, Inquilino, Equipo, ReleaseChannel.Development, Ahora);

    [Fact]
    public void PoliticaFirmadaSeVerificaYUnaAlteradaSeRechaza()
    {
        var politica = Politica([Module.RestaurantOperations, Module.Printing]);
        var verificada = Verificar(politica);
        Assert.True(verificada.Enables(Module.Printing) && verificada.Allows(DeviceRole.Cashier));

        // Swaps one module name inside the signed JSON, so the text is still valid JSON but no
        // longer matches the signature. Verify must throw rather than accept the altered modules.
        var alterada = Encoding.UTF8.GetString(Convert.FromBase64String(politica.PayloadBase64)).Replace("\"Printing\"", "\"RemoteSupport\"");
        Assert.Throws<CryptographicException>(() => Verificar(politica with { PayloadBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(alterada)) }));
    }

    [Fact]
    public void PlanDeCajaConImpresionInstalaAccesoAgenteYSoporte()
    {
        var plan = SetupPlanner.Create(Verificar(Politica([Module.RestaurantOperations, Module.Printing, Module.RemoteSupport])),
            new DeviceSelection(DeviceRole.Cashier, true), Ahora, online: true);
        // The assertion compares sequences, so the plan must list the workstation, print agent and
        // support in exactly this order.
        Assert.Equal([Component.RestaurantWorkstation, Component.PrintAgent, Component.Support], plan.Components.Select(x => x.Component));
        Assert.Equal(ReleaseChannel.Development, plan.Channel);
    }

    [Fact]
    public void PlanRechazaUnaFuncionDistintaDeLaAprobada()
    {
        var politica = Verificar(Politica([Module.RestaurantOperations], aprobado: DeviceRole.RestaurantServer));
        // The policy approves RestaurantServer only, so asking for Cashier must be refused even
        // though Cashier is in the allowed roles.
        Assert.Throws<InvalidOperationException>(() => SetupPlanner.Create(politica, new DeviceSelection(DeviceRole.Cashier, false), Ahora, true));
    }

    private static SignedCatalog Catalogo(params CatalogPackage[] paquetes)
    {
        var (payload, firma) = Firmar(new ReleaseCatalog(1, ReleaseChannel.Development, Ahora.AddMinutes(-5), Ahora.AddDays(1), paquetes));
        return new SignedCatalog(payload, firma);
    }

    private static CatalogPackage Paquete(Component componente, PackageFormat formato) =>
        new(componente, "1.0.0", componente + ".bin", "https://descargas.example/" + componente, 1024, new string('a', 64), formato, UnsignedPilot: true);

    [Fact]
    public void CatalogoFirmadoSeVerificaYSoloSoporteEsEjecutable()
    {
        // Support packaged as Executable is accepted alongside a zipped print agent.
        var catalogo = ReleaseCatalogVerifier.Verify(Catalogo(Paquete(Component.PrintAgent, PackageFormat.Zip), Paquete(Component.Support, PackageFormat.Executable)),
            Clave, ReleaseChannel.Development, Ahora);
        Assert.Equal("1.0.0", catalogo.Get(Component.Support).Version);

        // The same verifier rejects a PrintAgent package in Executable format with
        // InvalidDataException.
        Assert.Throws<InvalidDataException>(() => ReleaseCatalogVerifier.Verify(Catalogo(Paquete(Component.PrintAgent, PackageFormat.Executable)),
            Clave, ReleaseChannel.Development, Ahora));
    }

    [Fact]
    public async Task PaquetesDelCompiladoSeInstalanYSeVerifican()
    {
        // The Development bundle that BravoTro.Windows's build writes beside BravoTro.exe, and the key BravoTro embeds.
        var salida = new DirectoryInfo(AppContext.BaseDirectory);
        // Five parents up from the output folder is the repository folder. For example,
        // tests/Brimezo.Tests/bin/Debug/<framework> climbs past Brimezo.Tests and tests to the
        // folder holding BravoTro.Windows.
        var bravoTro = Path.Combine(salida.Parent.Parent.Parent.Parent.Parent.FullName, "BravoTro.Windows");
        // salida.Parent.Name is the build configuration, Debug in that example. This gives
        // BravoTro.Windows/bin/Debug/net48/releases, so both projects must be built with the same
        // configuration.
        var releases = Path.Combine(bravoTro, "bin", salida.Parent.Name, "net48", "releases");
        using var clave = RSA.Create(); clave.ImportFromPem(File.ReadAllText(Path.Combine(bravoTro, "Trust", "catalog-public.pem")));
        // The bundle's catalog.json is deserialized with PolicyCodec's options and verified with
        // the key read from BravoTro.Windows' Trust folder, at the current time rather than Ahora.
        var catalogo = ReleaseCatalogVerifier.Verify(JsonSerializer.Deserialize<SignedCatalog>(File.ReadAllText(Path.Combine(releases, "catalog.json")), PolicyCodec.CreateOptions()),
            clave, ReleaseChannel.Development, DateTimeOffset.UtcNow);
        var raiz = Directory.CreateTempSubdirectory("bravotro-").FullName;
        // Installs under a fresh temporary folder, using the same key that verified the catalog.
        var instalador = new ComponentInstaller(raiz, new HttpClient(), clave);
        var plan = new SetupPlan(Inquilino, Equipo, ReleaseChannel.Development,
            [new(Component.PrintAgent, StartBehavior.UserSignIn, false), new(Component.Support, StartBehavior.UserRequest, false)], []);

        var resultado = await instalador.InstallAsync(plan, catalogo, new(PrintServerUri: new Uri("https://dev.accounting.example/"),
            AllowUnsignedPilotPackages: true, LocalPackageDirectory: Path.Combine(releases, "packages")));
        // On failure, the message joins every component's message from the result.
        Assert.True(resultado.Success, string.Join(" ", resultado.Components.Select(x => x.Message)));
        Assert.Equal(Component.PrintAgent, (await instalador.VerifyInstalledAsync(Component.PrintAgent)).Component);
        Assert.Equal(Component.Support, (await instalador.VerifyInstalledAsync(Component.Support)).Component);
        Directory.Delete(raiz, true);
    }

    [Fact]
    public void CertificadoDelRestauranteSoloCoincideConSuHost()
    {
        using var ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var solicitud = new CertificateRequest("CN=restaurante.local", ec, HashAlgorithmName.SHA256);
        var nombres = new SubjectAlternativeNameBuilder(); nombres.AddDnsName("restaurante.local");
        solicitud.CertificateExtensions.Add(nombres.Build());
        solicitud.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        solicitud.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var certificado = solicitud.CreateSelfSigned(Ahora.AddDays(-1), Ahora.AddDays(30));
        var der = certificado.RawData;
        var info = RestaurantCertificateTrust.Inspect(der, new Uri("https://restaurante.local/"), Ahora);

        // Inspect supplies the SHA-256 thumbprint and expiry. The thumbprint is passed in lower
        // case for a page under the same host as the origin.
        Assert.True(RestaurantCertificateTrust.Matches("https://restaurante.local/", new Uri("https://restaurante.local/mesas"), info.Sha256.ToLowerInvariant(), info.NotAfter, der, Ahora));
        // The same certificate and thumbprint for otro.local must not match, since the certificate
        // names only restaurante.local.
        Assert.False(RestaurantCertificateTrust.Matches("https://otro.local/", new Uri("https://otro.local/"), info.Sha256, info.NotAfter, der, Ahora));
    }
}
