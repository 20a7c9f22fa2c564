/*
 * Holds the workstation's pairing state and persists it as JSON encrypted with Windows DPAPI for
 * the current user and a fixed entropy value. Load and Save both go through ValidateEnvironment,
 * so a configuration for any channel other than Development, or any origin other than the dev
 * server, is refused on read and on write. Save writes a unique temp file and swaps it in, keeping
 * the previous file as .bak. CheckEncryptionRoundTrip confirms that DPAPI works for this user.
 */
using BravoTro.Core;
using System.Security.Cryptography;
using System.Text;

namespace BravoTro.Windows;

internal sealed class DesktopConfiguration
{
    public string Server { get; set; } = "https://dev.accounting.example";
    public Guid? TenantId { get; set; }
    public Guid? DeviceId { get; set; }
    public string? DeviceSecret { get; set; }
    public string? TenantName { get; set; }
    public string? SiteName { get; set; }
    public string DeviceName { get; set; } = Environment.MachineName;
    public string? RestaurantUrl { get; set; }
    public string? PublicKeyPem { get; set; }
    public string? KeyId { get; set; }
    public SignedPolicy? Policy { get; set; }
    public DateTimeOffset PolicyVerifiedAt { get; set; }
    public ReleaseChannel Channel { get; set; }
    public DeviceRole Role { get; set; }
    public bool HandlesPrinting { get; set; }
    /// <summary>
    /// True only when the tenant and device IDs are both set to non-empty GUIDs and a secret is
    /// present. Names, the key and the policy are not considered.
    /// </summary>
    public bool IsPaired => TenantId is { } tenant && tenant != Guid.Empty && DeviceId is { } device && device != Guid.Empty &&
                            !string.IsNullOrEmpty(DeviceSecret);
}

internal sealed class ConfigurationStore
{
    public static string DirectoryPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Brimezo", "BravoTro");
    public static string ComponentsDirectory => Path.Combine(DirectoryPath, "components");
    private static string ConfigPath => Path.Combine(DirectoryPath, "device.dpapi");
    /// <summary>
    /// Save and Load must use identical entropy. Changing it would make existing files fail in
    /// Unprotect with a CryptographicException.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("BravoTro.DeviceEnrollment.v1");
    private static readonly System.Text.Json.JsonSerializerOptions Options = new() { WriteIndented = false };

    public DesktopConfiguration Load()
    {
        Directory.CreateDirectory(DirectoryPath);
        // A missing file yields a default instance without running ValidateEnvironment.
        if (!File.Exists(ConfigPath)) return new();
        try
        {
            byte[] encrypted = File.ReadAllBytes(ConfigPath);
            // Decryption fails when another Windows user, or another machine, reads the file.
            byte[] plain = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
            // The decrypted JSON contains the device secret, so it is zeroed whether parsing
            // succeeds or throws.
            try
            {
                var config = System.Text.Json.JsonSerializer.Deserialize<DesktopConfiguration>(plain, Options)
                    ?? throw new InvalidDataException("La vinculación guardada está vacía.");
                ValidateEnvironment(config);
                return config;
            }
            finally { CryptographicOperations.ZeroMemory(plain); }
        }
        catch (Exception ex) when (ex is CryptographicException or System.Text.Json.JsonException or InvalidDataException)
        {
            // Only decryption, JSON and validation failures are converted here, and the file stays
            // on disk. I/O errors such as denied access propagate unchanged.
            throw new InvalidDataException("No se pudo abrir la vinculación guardada. Se conservaron los archivos de configuración en " + DirectoryPath + ". Abre la aplicación con el mismo usuario de Windows o pide soporte para recuperar la configuración.", ex);
        }
    }

    public void Save(DesktopConfiguration config)
    {
        Directory.CreateDirectory(DirectoryPath);
        // Validation runs before serialization, so a refused configuration never reaches disk.
        ValidateEnvironment(config);
        byte[] plain = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(config, Options);
        try
        {
            byte[] encrypted = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
            // A fresh GUID per save gives each attempt its own temp name, and CreateNew fails
            // rather than overwrite an existing file.
            string temp = ConfigPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // The bytes are flushed to disk before the swap, so the replaced file is never
                // left pointing at unwritten data.
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                { stream.Write(encrypted); stream.Flush(flushToDisk: true); }
                // An existing file is replaced and kept as .bak, while the first save simply moves
                // the temp file into place. The finally below deletes the temp file only when
                // neither step consumed it.
                if (File.Exists(ConfigPath)) File.Replace(temp, ConfigPath, ConfigPath + ".bak");
                else File.Move(temp, ConfigPath);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    // Keep test and production installations isolated.
    private static void ValidateEnvironment(DesktopConfiguration config)
    {
        // Both sides are parsed with ParseOrigin, so the server is compared as an origin rather
        // than as a raw string.
        var origin = ServerAddress.ParseOrigin(config.Server);
        if (config.Channel != ReleaseChannel.Development ||
            origin != ServerAddress.ParseOrigin("https://dev.accounting.example"))
            throw new InvalidDataException("Este piloto de BravoTro solo se vincula con Dev. Conserva esta configuración y utiliza una distribución del entorno correspondiente.");
    }

    public bool CheckEncryptionRoundTrip()
    {
        Directory.CreateDirectory(DirectoryPath);
        byte[] sample = RandomNumberGenerator.GetBytes(32);
        // Failures inside Protect or Unprotect propagate as exceptions instead of returning false.
        byte[] restored = ProtectedData.Unprotect(ProtectedData.Protect(sample, Entropy, DataProtectionScope.CurrentUser), Entropy, DataProtectionScope.CurrentUser);
        bool valid = CryptographicOperations.FixedTimeEquals(sample, restored);
        CryptographicOperations.ZeroMemory(sample);
        CryptographicOperations.ZeroMemory(restored);
        return valid;
    }
}
