namespace BravoTro.Installation;

/// <summary>
/// State of one inventory record. A restaurant server package stays in RequiresProvisioning until
/// ProvisionRestaurantServerAsync marks it Installed.
/// </summary>
public enum InstallationState { Installed, RequiresProvisioning, Failed }
