namespace Brimezo.Server.Services.Facturacion;

/// <summary>
/// Decide si el inquilino trabaja contra las URLs de pruebas SAT o contra las
/// de producción. La decisión es POR INQUILINO y a partir de los certificados
/// cargados — no existe ningún switch global:
/// <list type="bullet">
///   <item><description>
///     Si tiene algún certificado con etiqueta <c>pruebas</c>, se
///     usan las URLs de pruebas SAT.
///   </description></item>
///   <item><description>
///     Si todos sus certificados son de producción, se usan las URLs de
///     producción.
///   </description></item>
/// </list>
/// </summary>
public interface IAmbienteTimbradoCfdiService
{
    /// <summary>
    /// <c>true</c> si el inquilino trabaja en pruebas (debe resolverse contra
    /// las URLs de pruebas SAT); <c>false</c> si es inquilino normal
    /// (producción). Nunca devuelve <c>null</c>.
    /// <para>
    /// El admin SIEMPRE es de producción, sin importar lo que hayan cargado
    /// sus certificados: timbra únicamente la licencia Pro y solo debe ir
    /// contra producción real de SAT, aunque alguna vez haya tenido un
    /// certificado de pruebas cargado por error. Por eso esta decisión nunca
    /// se toma por certificados.
    /// </para>
    /// </summary>
    Task<bool> UsaPruebasAsync(Guid inquilinoId, CancellationToken cancellationToken = default);
}
