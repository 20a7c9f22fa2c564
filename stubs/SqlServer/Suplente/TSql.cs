/*
 * Stand-in for SQL Server's T-SQL dialect: rewrites the T-SQL forms that Brimezo sends (raw SQL
 * through EF, SqlCommand texts, index filters of the model, the data statements of its migrations)
 * into PostgreSQL, so the product's SQL stays as written. Identifiers are left unquoted: PostgreSQL
 * folds them to lower case, which is how the stand-in names the schema (lower-case naming convention).
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServer.Stub;

internal static class TSql
{
    private const RegexOptions Opciones = RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant;

    // Column name -> true while every column seen under that name is boolean (bit). A name that is
    // boolean in one table and not in another is not rewritten.
    private static readonly ConcurrentDictionary<string, bool> columnas = new(StringComparer.OrdinalIgnoreCase);

    public static void RegistrarColumna(string nombre, bool booleana) =>
        columnas.AddOrUpdate(nombre, booleana, (_, previa) => previa && booleana);

    public static bool EsColumnaBooleana(string nombre) => columnas.TryGetValue(nombre, out var b) && b;

    public static bool Conoce(string nombre) => columnas.ContainsKey(nombre);

    /// <summary>Translates a T-SQL text. parametrosBooleanos names the @parameters that carry bit values.</summary>
    public static string Traducir(string sql, Func<string, bool> esBooleana = null, ICollection<string> parametrosBooleanos = null)
    {
        if (string.IsNullOrWhiteSpace(sql)) return sql;
        esBooleana ??= EsColumnaBooleana;

        // String literals and "quoted" identifiers are set aside so no rule touches their text.
        var literales = new List<string>();
        var s = Regex.Replace(sql, @"(?<!\w)N?'(?:[^']|'')*'|""[^""]*""", m =>
        {
            literales.Add(m.Value.StartsWith('N') ? m.Value[1..] : m.Value);
            return "\uE000" + (literales.Count - 1) + "\uE001";
        });

        s = Regex.Replace(s, @"\[([A-Za-z_]\w*)\]", "$1");
        // EF reads SqlQuery<scalar> from a column named exactly Value.
        s = Regex.Replace(s, @"\bAS\s+Value\b", "AS \"Value\"", Opciones);
        s = Regex.Replace(s, @"\bdbo\.", "", Opciones);
        s = Regex.Replace(s, @"\bn?varchar\s*\(\s*max\s*\)", "text", Opciones);
        s = Regex.Replace(s, @"\bnvarchar\b", "varchar", Opciones);
        s = SpGetAppLock(s, Desenmascarar);
        s = Regex.Replace(s, @"\bFROM\s+sys\.tables\s+WHERE\s+name\s*=\s*(\uE000\d+\uE001)",
            "FROM pg_catalog.pg_tables WHERE schemaname = current_schema() AND tablename = lower($1)", Opciones);
        s = Funciones(s);
        s = Regex.Replace(s, @"(?<![\w@.\uE001])((?:\w+\.)?(@?\w+))\s*(=|<>|!=)\s*([01])(?![\w.])", m =>
        {
            var nombre = m.Groups[2].Value;
            var booleana = nombre.StartsWith('@')
                ? parametrosBooleanos?.Contains(nombre) == true
                : esBooleana(nombre);
            return booleana ? $"{m.Groups[1].Value} {m.Groups[3].Value} {(m.Groups[4].Value == "1" ? "TRUE" : "FALSE")}" : m.Value;
        }, Opciones);
        s = ValoresBit(s, esBooleana);
        s = CteActualizable(s);
        s = Sentencias(s);

        return Desenmascarar(s);

        string Desenmascarar(string texto) =>
            Regex.Replace(texto, "\uE000(\\d+)\uE001", m => literales[int.Parse(m.Groups[1].Value)]);
    }

    // INSERT (cols) VALUES (...), (...): a 0/1 given to a bit column is FALSE/TRUE.
    private static string ValoresBit(string s, Func<string, bool> esBooleana)
    {
        foreach (Match m in Regex.Matches(s, @"\bINSERT\s+(?:INTO\s+\w+\s*)?\((?<cols>[^()]*)\)\s*VALUES\s*(?=\()", Opciones).Reverse())
        {
            var columnas = m.Groups["cols"].Value.Split(',').Select(c => c.Trim()).ToList();
            var sb = new StringBuilder(s[..(m.Index + m.Length)]);
            var i = m.Index + m.Length;
            while (i < s.Length && s[i] == '(' && Cierre(s, i) is var fin and > 0)
            {
                var valores = Argumentos(s[(i + 1)..fin]);
                for (var k = 0; k < valores.Count && k < columnas.Count; k++)
                    if (valores[k].Trim() is "0" or "1" && esBooleana(columnas[k])) valores[k] = valores[k].Trim() == "1" ? " TRUE" : " FALSE";
                sb.Append('(').Append(string.Join(",", valores)).Append(')');
                i = fin + 1;
                var siguiente = Regex.Match(s[i..], @"^\s*,\s*(?=\()");
                if (!siguiente.Success) break;
                sb.Append(siguiente.Value);
                i += siguiente.Length;
            }
            s = sb.Append(s, i, s.Length - i).ToString();
        }
        return s;
    }

    /// <summary>Column types named in the model (HasColumnType).</summary>
    public static string TraducirTipo(string tipo) =>
        Regex.Replace(Regex.Replace(tipo, @"^n?varchar\s*\(\s*max\s*\)$", "text", Opciones), @"^nvarchar\b", "varchar", Opciones);

    // Functions with arguments: each call is rewritten with its arguments already translated.
    private static readonly Dictionary<string, Func<List<string>, string>> funciones = new(StringComparer.OrdinalIgnoreCase)
    {
        ["GETUTCDATE"] = a => "(now() AT TIME ZONE 'utc')",
        ["NEWID"] = a => "gen_random_uuid()",
        ["CONVERT"] = a => $"CAST({a[1]} AS {a[0]})",
        ["TRY_CAST"] = a =>
        {
            var m = Regex.Match(a[0], @"^(.*)\s+AS\s+(\w+)$", Opciones);
            return $"(CASE WHEN CAST({m.Groups[1].Value} AS text) ~ '^\\s*[-+]?[0-9]+\\s*$' THEN CAST({m.Groups[1].Value} AS {m.Groups[2].Value}) END)";
        },
        // JSON_VALUE gives the scalar text at the path, or NULL.
        ["JSON_VALUE"] = a => $"(jsonb_build_array(jsonb_path_query_first(CAST({a[0]} AS jsonb), CAST({a[1]} AS jsonpath))) ->> 0)",
        // CHARINDEX follows SQL Server's case-insensitive default collation.
        ["CHARINDEX"] = a => $"strpos(lower({a[1]}), lower({a[0]}))",
        // COUNT gives int in SQL Server (COUNT_BIG gives bigint).
        ["COUNT"] = a => $"CAST(COUNT({string.Join(", ", a)}) AS int)",
    };

    private static string Funciones(string s)
    {
        var sb = new StringBuilder();
        var i = 0;
        var patron = new Regex(@"\b(" + string.Join("|", funciones.Keys) + @")\s*\(", Opciones);
        while (true)
        {
            var m = patron.Match(s, i);
            if (!m.Success) break;
            var fin = Cierre(s, m.Index + m.Length - 1);
            if (fin < 0) break;
            var argumentos = Argumentos(s.Substring(m.Index + m.Length, fin - m.Index - m.Length)).Select(a => Funciones(a).Trim()).ToList();
            sb.Append(s, i, m.Index - i).Append(funciones[m.Groups[1].Value](argumentos));
            i = fin + 1;
        }
        return sb.Append(s, i, s.Length - i).ToString();
    }

    private static int Cierre(string s, int abre)
    {
        var nivel = 0;
        for (var k = abre; k < s.Length; k++)
        {
            if (s[k] == '(') nivel++;
            else if (s[k] == ')' && --nivel == 0) return k;
        }
        return -1;
    }

    private static List<string> Argumentos(string s)
    {
        var lista = new List<string>();
        int nivel = 0, inicio = 0;
        for (var k = 0; k < s.Length; k++)
        {
            if (s[k] == '(') nivel++;
            else if (s[k] == ')') nivel--;
            else if (s[k] == ',' && nivel == 0) { lista.Add(s[inicio..k]); inicio = k + 1; }
        }
        if (s.Trim().Length > 0 || lista.Count > 0) lista.Add(s[inicio..]);
        return lista;
    }

    // DECLARE @r int; EXEC @r = sp_getapplock @Resource = ..., @LockMode = ..., @LockOwner = ...,
    // @LockTimeout = ...; IF @r < 0 THROW n, 'message', s;  ->  an advisory lock of PostgreSQL.
    private static string SpGetAppLock(string s, Func<string, string> desenmascarar) => Regex.Replace(s,
        @"DECLARE\s+@(?<r>\w+)\s+int\s*;\s*EXEC\s+@\k<r>\s*=\s*sp_getapplock\s+(?<args>[^;]+);\s*IF\s+@\k<r>\s*<\s*0\s+THROW\s+\d+\s*,\s*(?<msg>\uE000\d+\uE001)\s*,\s*\d+\s*;?",
        m =>
        {
            var args = Regex.Matches(m.Groups["args"].Value, @"@(\w+)\s*=\s*([^,]+)")
                .ToDictionary(a => a.Groups[1].Value, a => desenmascarar(a.Groups[2].Value.Trim()), StringComparer.OrdinalIgnoreCase);
            var transaccion = !args.TryGetValue("LockOwner", out var dueno) || !dueno.Contains("Session", StringComparison.OrdinalIgnoreCase);
            var compartido = args.TryGetValue("LockMode", out var modo) && modo.Contains("Shared", StringComparison.OrdinalIgnoreCase);
            var espera = !(args.TryGetValue("LockTimeout", out var t) && t == "0");
            var funcion = "pg_" + (espera ? "" : "try_") + "advisory_" + (transaccion ? "xact_" : "") + "lock" + (compartido ? "_shared" : "");
            return espera
                ? $"SELECT {funcion}(hashtext({args["Resource"]}));"
                : $"DO $stub$ BEGIN IF NOT {funcion}(hashtext({args["Resource"]})) THEN RAISE EXCEPTION {m.Groups["msg"].Value}; END IF; END $stub$;";
        }, Opciones);

    // WITH c AS (SELECT TOP(n) cols FROM t WHERE ... ORDER BY ...) UPDATE c SET ... OUTPUT deleted.col
    // (an updatable CTE) -> UPDATE t ... FROM (locked row) RETURNING the value from before the update.
    private static string CteActualizable(string s) => Regex.Replace(s,
        @"^\s*WITH\s+(?<c>\w+)\s+AS\s*\(\s*SELECT\s+TOP\s*\(?\s*(?<n>\d+)\s*\)?\s*(?<cols>.+?)\s+FROM\s+(?<t>\w+)\s+(?<resto>.*?)\)\s*UPDATE\s+\k<c>\s+SET\s+(?<set>.+?)\s+OUTPUT\s+deleted\.(?<out>\w+)\s*;?\s*$",
        m => $"UPDATE {m.Groups["t"].Value} SET {m.Groups["set"].Value} FROM (SELECT ctid AS fila_, {m.Groups["out"].Value} AS anterior_ FROM {m.Groups["t"].Value} {m.Groups["resto"].Value} LIMIT {m.Groups["n"].Value} FOR UPDATE) AS {m.Groups["c"].Value} WHERE {m.Groups["t"].Value}.ctid = {m.Groups["c"].Value}.fila_ RETURNING {m.Groups["c"].Value}.anterior_",
        Opciones);

    // Statement by statement: TOP, table hints, OUTPUT inserted, INSERT without INTO, @@ROWCOUNT.
    private static string Sentencias(string s)
    {
        var sentencias = new List<string>();
        int nivel = 0, inicio = 0;
        for (var k = 0; k < s.Length; k++)
        {
            if (s[k] == '(') nivel++;
            else if (s[k] == ')') nivel--;
            else if (s[k] == ';' && nivel == 0) { sentencias.Add(s[inicio..k]); inicio = k + 1; }
        }
        sentencias.Add(s[inicio..]);

        for (var k = 0; k < sentencias.Count; k++)
        {
            var t = sentencias[k];
            string limite = null, retorno = null;
            var bloqueo = false;
            t = Regex.Replace(t, @"\bWITH\s*\(\s*((?:UPDLOCK|ROWLOCK|NOLOCK|HOLDLOCK|READPAST|PAGLOCK)(?:\s*,\s*(?:UPDLOCK|ROWLOCK|NOLOCK|HOLDLOCK|READPAST|PAGLOCK))*)\s*\)", m =>
            {
                bloqueo |= Regex.IsMatch(m.Groups[1].Value, "UPDLOCK|HOLDLOCK", Opciones);
                return "";
            }, Opciones);
            t = Regex.Replace(t, @"^(\s*SELECT\s+)TOP\s*(?:\(\s*(\d+)\s*\)|(\d+))\s*", m =>
            {
                limite = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
                return m.Groups[1].Value;
            }, Opciones);
            t = Regex.Replace(t, @"\s+OUTPUT\s+(inserted\.\w+(?:\s*,\s*inserted\.\w+)*)", m =>
            {
                retorno = Regex.Replace(m.Groups[1].Value, @"inserted\.", "", Opciones);
                return "";
            }, Opciones);
            t = Regex.Replace(t, @"^(\s*INSERT)\s+(?!INTO\b)(?=\w)", "$1 INTO ", Opciones);
            // IF [NOT] EXISTS (query) INSERT INTO t (cols) VALUES (vals) -> INSERT INTO t (cols) SELECT vals WHERE [NOT] EXISTS (query)
            t = Regex.Replace(t, @"^\s*IF\s+(?<no>NOT\s+)?EXISTS\s*(?<q>\(.*\))\s*(?<ins>INSERT\s+INTO\s+\w+\s*\([^)]*\))\s*VALUES\s*\((?<vals>.*)\)\s*$",
                m => $"{m.Groups["ins"].Value} SELECT {m.Groups["vals"].Value} WHERE {m.Groups["no"].Value}EXISTS {m.Groups["q"].Value}", Opciones);
            // UPDATE a SET ... FROM T a JOIN U u ON c WHERE w -> UPDATE T AS a SET ... FROM U u WHERE c AND w; DELETE a FROM ... likewise with USING.
            t = Regex.Replace(t, @"^(?<pre>\s*(?:WITH\b.*?\)\s*)?)(?<verbo>UPDATE|DELETE)\s+(?<a>\w+)\s+(?:SET\s+(?<set>.+?)\s+)?FROM\s+(?<t>\w+)\s+(?:AS\s+)?\k<a>\s+(?:INNER\s+)?JOIN\s+(?<u>\w+\s+(?:AS\s+)?\w+)\s+ON\s+(?<on>.+?)(?:\s+WHERE\s+(?<w>.+?))?\s*$",
                m => m.Groups["verbo"].Value.Equals("UPDATE", StringComparison.OrdinalIgnoreCase)
                    ? $"{m.Groups["pre"].Value}UPDATE {m.Groups["t"].Value} AS {m.Groups["a"].Value} SET {m.Groups["set"].Value} FROM {m.Groups["u"].Value} WHERE ({m.Groups["on"].Value}){(m.Groups["w"].Success ? $" AND ({m.Groups["w"].Value})" : "")}"
                    : $"{m.Groups["pre"].Value}DELETE FROM {m.Groups["t"].Value} AS {m.Groups["a"].Value} USING {m.Groups["u"].Value} WHERE ({m.Groups["on"].Value}){(m.Groups["w"].Success ? $" AND ({m.Groups["w"].Value})" : "")}",
                Opciones);
            if (limite != null || bloqueo || retorno != null)
                t = t.TrimEnd() + (limite != null ? " LIMIT " + limite : "") + (bloqueo ? " FOR UPDATE" : "") + (retorno != null ? " RETURNING " + retorno : "");
            sentencias[k] = t;
        }

        // A statement that reads @@ROWCOUNT joins the data change before it: the change becomes a CTE
        // whose rows are counted, and IF cond INSERT ... VALUES (...) becomes INSERT ... SELECT ... WHERE cond.
        for (var k = 1; k < sentencias.Count; k++)
        {
            if (!sentencias[k].Contains("@@ROWCOUNT", StringComparison.OrdinalIgnoreCase) ||
                !Regex.IsMatch(sentencias[k - 1], @"^\s*(UPDATE|INSERT|DELETE)\b", Opciones)) continue;
            var actual = Regex.Replace(sentencias[k], @"@@ROWCOUNT", "(SELECT CAST(count(*) AS int) FROM filas_)", Opciones);
            actual = Regex.Replace(actual, @"^\s*IF\s+(?<cond>.+?)\s+(?<ins>INSERT\s+INTO\s+\w+\s*\([^)]*\))\s*VALUES\s*\((?<vals>.*)\)\s*$",
                m => $"{m.Groups["ins"].Value} SELECT {m.Groups["vals"].Value} WHERE {m.Groups["cond"].Value}", Opciones);
            sentencias[k - 1] = $"WITH filas_ AS ({sentencias[k - 1].Trim()} RETURNING 1) {actual.Trim()}";
            sentencias.RemoveAt(k);
        }
        return string.Join(";", sentencias);
    }
}
