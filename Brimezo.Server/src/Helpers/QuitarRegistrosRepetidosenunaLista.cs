/*
 * Keeps the first element for each key, with keys in order of first appearance.
 */
namespace Brimezo.Server.Helpers;

public static class QuitarRegistrosRepetidosenunaLista
{
    public static IEnumerable<T> DistinctBy<T, TKey>(this IEnumerable<T> enumerable,
        Func<T, TKey> keySelector)
    {
        return enumerable.GroupBy(keySelector).Select(grp => grp.First());
    }
}
