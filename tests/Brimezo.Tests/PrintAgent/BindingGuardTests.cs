// BindingGuard is linked from Brimezo.PrintAgent/src/PrintAgent/BindingGuard.cs: the print agent is a net48
// WinExe that xunit (net10.0) can't load.
using Brimezo.PrintAgent;

namespace Brimezo.Tests.PrintAgent;

public class BindingGuardTests
{
    /// <summary>
    /// A fixed tenant id used as the same company on both sides of each check.
    /// </summary>
    static readonly Guid Empresa = Guid.Parse("11111111-2222-3333-4444-555555555555");

    [Fact]
    public void Un_reclamo_de_otra_empresa_o_sin_empresa_no_vincula()
    {
        // True only for matching ids or for a null first id; a different or null second id is
        // refused.
        Assert.True(BindingGuard.AcceptClaim(Empresa, Empresa));
        Assert.False(BindingGuard.AcceptClaim(Empresa, Guid.NewGuid()));
        Assert.False(BindingGuard.AcceptClaim(Empresa, null));
        Assert.True(BindingGuard.AcceptClaim(null, Guid.NewGuid()));
    }

    [Fact]
    public void Un_agente_vinculado_no_se_mueve_a_otro_servidor_ni_empresa()
    {
        // A null result means valid: the URL comparison ignores letter case and a trailing slash,
        // while a different host or null URL and company give a non-null result.
        Assert.Null(BindingGuard.ValidateExisting(true, "https://a.example/", Empresa, "HTTPS://A.EXAMPLE", Empresa));
        Assert.NotNull(BindingGuard.ValidateExisting(true, "https://a.example", Empresa, "https://b.example", Empresa));
        Assert.NotNull(BindingGuard.ValidateExisting(true, "https://a.example", null, null, Empresa));
    }
}
