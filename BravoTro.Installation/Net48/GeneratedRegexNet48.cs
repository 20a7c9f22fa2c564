// net48 has no [GeneratedRegex] source generator: the attribute, and the two partial methods built
// from the pattern their attribute names.
#if NETFRAMEWORK
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace System.Text.RegularExpressions
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    internal sealed class GeneratedRegexAttribute(string pattern, RegexOptions options) : Attribute
    {
        public string Pattern { get; } = pattern;
        public RegexOptions Options { get; } = options;
    }
}

namespace BravoTro.Installation
{
    public static partial class ReleaseCatalogVerifier
    {
        static Regex? safeName, sha256Pattern;
        private static partial Regex SafeName() => safeName ??= FromAttribute();
        private static partial Regex Sha256Pattern() => sha256Pattern ??= FromAttribute();

        static Regex FromAttribute([CallerMemberName] string method = "")
        {
            var attribute = typeof(ReleaseCatalogVerifier).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!.GetCustomAttribute<GeneratedRegexAttribute>()!;
            return new Regex(attribute.Pattern, attribute.Options);
        }
    }
}
#endif
