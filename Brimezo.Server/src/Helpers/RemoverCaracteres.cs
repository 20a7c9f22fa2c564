/*
 * Flattens an XML string: removes line breaks, relabels a UTF-16 declaration as UTF-8, trims it,
 * and strips byte order marks and null characters.
 */
namespace Brimezo.Server.Helpers
{
    public class RemoverCaracteres
    {
        public static string RemoverCaracteresInvalidosXml(string str)
        {
            str = str.Replace("\r\n", "");
            str = str.Replace("\r", "");
            str = str.Replace("\n", "");
            str = str.Replace("<?xml version=\"1.0\" encoding=\"utf-16\"?>", "<?xml version=\"1.0\" encoding=\"utf-8\"?>").Trim();
            str = str.Replace("\uFEFF", "");
            str = str.Replace("\n", "");
            str = str.Replace("\0", "");
            return str;
        }
    }
}
