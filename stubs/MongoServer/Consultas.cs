/*
 * Stands in for a MongoDB server's query engine: evaluates the filters, sort keys, projections and
 * update documents that MongoDB.Driver renders from the server's Find/Update/Delete/Count calls
 * (equality on dotted paths through arrays and array indexes, $eq, $in, $gt, $gte, $lt, $lte,
 * $regex, $and, $or, and $expr with the aggregation expressions LINQ renders for
 * Complemento.FirstOrDefault(): $let, $cond, $size, $arrayElemAt, $indexOfCP and comparisons;
 * exclusion and inclusion projections; $set and $setOnInsert), over BsonDocument values with
 * MongoDB's ordering of BSON types.
 */
using System.Text.RegularExpressions;
using MongoDB.Bson;

namespace MongoServer
{
    public class MongoError : Exception
    {
        public MongoError(int codigo, string nombreCodigo, string mensaje) : base(mensaje)
        {
            Codigo = codigo;
            NombreCodigo = nombreCodigo;
        }

        public int Codigo { get; }
        public string NombreCodigo { get; }
    }

    public static class Consultas
    {
        // The values found at a dotted path; null stands for a missing field. An array met on the
        // way is entered element by element, and a numeric part indexes into it.
        public static List<BsonValue> Valores(BsonDocument documento, string ruta)
        {
            var valores = new List<BsonValue>();
            Recorrer(documento, ruta.Split('.'), 0, valores);
            return valores;
        }

        private static void Recorrer(BsonValue actual, string[] partes, int i, List<BsonValue> valores)
        {
            if (i == partes.Length)
            {
                valores.Add(actual);
            }
            else if (actual is BsonDocument documento)
            {
                if (documento.TryGetValue(partes[i], out var valor)) Recorrer(valor, partes, i + 1, valores);
                else valores.Add(null);
            }
            else if (actual is BsonArray arreglo && int.TryParse(partes[i], out var indice))
            {
                if (indice < arreglo.Count) Recorrer(arreglo[indice], partes, i + 1, valores);
                else valores.Add(null);
            }
            else if (actual is BsonArray elementos && elementos.Any(e => e is BsonDocument))
            {
                foreach (var elemento in elementos.OfType<BsonDocument>()) Recorrer(elemento, partes, i, valores);
            }
            else
            {
                valores.Add(null);
            }
        }

        public static bool Cumple(BsonDocument documento, BsonDocument filtro)
        {
            foreach (var condicion in filtro)
            {
                // Only $and, $or and $expr are known here, so $nor, $comment and the other
                // top-level operators MongoDB accepts throw BadValue. An empty $and or $or array
                // gives true or false, where MongoDB rejects it.
                var cumple = condicion.Name switch
                {
                    "$and" => condicion.Value.AsBsonArray.All(f => Cumple(documento, f.AsBsonDocument)),
                    "$or" => condicion.Value.AsBsonArray.Any(f => Cumple(documento, f.AsBsonDocument)),
                    "$expr" => Verdadero(Evaluar(condicion.Value, documento, new Dictionary<string, BsonValue>())),
                    _ when condicion.Name.StartsWith('$') => throw new MongoError(2, "BadValue", $"unknown top level operator: {condicion.Name}"),
                    _ => CumpleCampo(Valores(documento, condicion.Name), condicion.Value)
                };
                if (!cumple) return false;
            }
            return true;
        }

        private static bool EsOperadores(BsonValue valor)
            => valor is BsonDocument operadores && operadores.ElementCount > 0 && operadores.GetElement(0).Name.StartsWith('$');

        private static bool CumpleCampo(List<BsonValue> valores, BsonValue condicion)
        {
            if (!EsOperadores(condicion)) return valores.Any(v => Igual(v, condicion));

            var operadores = condicion.AsBsonDocument;
            foreach (var operador in operadores)
            {
                var argumento = operador.Value;
                // Operators beyond these, such as $ne, $nin, $exists, $elemMatch and $not, throw
                // BadValue here, although MongoDB supports them.
                var cumple = operador.Name switch
                {
                    "$eq" => valores.Any(v => Igual(v, argumento)),
                    "$in" => argumento.AsBsonArray.Any(a => valores.Any(v => Igual(v, a))),
                    "$gt" => valores.Any(v => Elementos(v).Any(x => Grupo(x) == Grupo(argumento) && Comparar(x, argumento) > 0)),
                    "$gte" => valores.Any(v => Elementos(v).Any(x => Grupo(x) == Grupo(argumento) && Comparar(x, argumento) >= 0)),
                    "$lt" => valores.Any(v => Elementos(v).Any(x => Grupo(x) == Grupo(argumento) && Comparar(x, argumento) < 0)),
                    "$lte" => valores.Any(v => Elementos(v).Any(x => Grupo(x) == Grupo(argumento) && Comparar(x, argumento) <= 0)),
                    "$regex" => valores.Any(v => Elementos(v).Any(x => CumpleRegex(x, argumento, operadores.GetValue("$options", "").AsString))),
                    "$options" => true,
                    _ => throw new MongoError(2, "BadValue", $"unknown operator: {operador.Name}")
                };
                if (!cumple) return false;
            }
            return true;
        }

        // A value is compared as a whole and, when it is an array, element by element too.
        private static IEnumerable<BsonValue> Elementos(BsonValue valor)
        {
            if (valor == null) yield break;
            yield return valor;
            if (valor is BsonArray arreglo)
                foreach (var elemento in arreglo) yield return elemento;
        }

        private static bool Igual(BsonValue valor, BsonValue argumento)
        {
            if (argumento is BsonRegularExpression) return Elementos(valor).Any(x => CumpleRegex(x, argumento, ""));
            // null matches a missing field as well as a null one.
            if (argumento.IsBsonNull && valor == null) return true;
            return Elementos(valor).Any(x => Comparar(x, argumento) == 0);
        }

        private static bool CumpleRegex(BsonValue valor, BsonValue patron, string opciones)
        {
            if (!valor.IsString) return false;
            var expresion = patron as BsonRegularExpression;
            var texto = expresion?.Pattern ?? patron.AsString;
            var letras = (expresion?.Options ?? "") + opciones;
            var opcionesNet = RegexOptions.None;
            if (letras.Contains('i')) opcionesNet |= RegexOptions.IgnoreCase;
            if (letras.Contains('m')) opcionesNet |= RegexOptions.Multiline;
            if (letras.Contains('s')) opcionesNet |= RegexOptions.Singleline;
            if (letras.Contains('x')) opcionesNet |= RegexOptions.IgnorePatternWhitespace;
            return Regex.IsMatch(valor.AsString, texto, opcionesNet);
        }

        // Aggregation expressions, as $expr holds them. null stands for a missing value.
        private static BsonValue Evaluar(BsonValue expresion, BsonDocument documento, Dictionary<string, BsonValue> variables)
        {
            if (expresion is BsonString texto && texto.Value.StartsWith("$$"))
            {
                var partes = texto.Value[2..].Split('.', 2);
                // An unknown variable name gives null (a missing value) here, where MongoDB
                // rejects the expression for using an undefined variable.
                var valor = partes[0] is "ROOT" or "CURRENT" ? documento : variables.GetValueOrDefault(partes[0]);
                return partes.Length == 1 ? valor : Campo(valor, partes[1]);
            }
            if (expresion is BsonString ruta && ruta.Value.StartsWith('$')) return Campo(documento, ruta.Value[1..]);
            if (expresion is BsonArray lista) return new BsonArray(lista.Select(e => Evaluar(e, documento, variables) ?? BsonNull.Value));
            if (!EsOperadores(expresion)) return expresion;

            var operador = expresion.AsBsonDocument.GetElement(0);
            var argumento = operador.Value;
            BsonValue Arg(int i) => Evaluar(argumento[i], documento, variables);
            switch (operador.Name)
            {
                case "$let":
                    {
                        var internas = new Dictionary<string, BsonValue>(variables);
                        foreach (var variable in argumento["vars"].AsBsonDocument) internas[variable.Name] = Evaluar(variable.Value, documento, variables);
                        return Evaluar(argumento["in"], documento, internas);
                    }
                case "$cond":
                    return argumento is BsonArray
                        ? Verdadero(Arg(0)) ? Arg(1) : Arg(2)
                        : Evaluar(Verdadero(Evaluar(argumento["if"], documento, variables)) ? argumento["then"] : argumento["else"], documento, variables);
                case "$eq": return Comparar(Arg(0), Arg(1)) == 0;
                case "$gt": return Comparar(Arg(0), Arg(1)) > 0;
                case "$gte": return Comparar(Arg(0), Arg(1)) >= 0;
                case "$lt": return Comparar(Arg(0), Arg(1)) < 0;
                case "$lte": return Comparar(Arg(0), Arg(1)) <= 0;
                case "$size":
                    {
                        var arreglo = Evaluar(argumento is BsonArray ? argumento[0] : argumento, documento, variables);
                        if (arreglo is not BsonArray elementos)
                            throw new MongoError(17124, "Location17124", $"The argument to $size must be an array. Type of argument: {arreglo?.BsonType.ToString() ?? "missing"}");
                        return elementos.Count;
                    }
                case "$arrayElemAt":
                    {
                        // Any first argument that is not an array gives null, where MongoDB gives
                        // null only for a null or missing one and otherwise fails.
                        if (Arg(0) is not BsonArray elementos) return BsonNull.Value;
                        var indice = Arg(1).ToInt32();
                        if (indice < 0) indice += elementos.Count;
                        return indice >= 0 && indice < elementos.Count ? elementos[indice] : null;
                    }
                case "$indexOfCP":
                    {
                        if (Arg(0) is not BsonString cadena) return BsonNull.Value;
                        var inicio = argumento.AsBsonArray.Count > 2 ? Arg(2).ToInt32() : 0;
                        // Positions come from string.IndexOf, which counts UTF-16 code units
                        // rather than the code points MongoDB counts, so they differ after any
                        // character outside the Basic Multilingual Plane. An optional end-index
                        // argument is ignored, and a non-string first argument gives null, where
                        // MongoDB fails unless it is null or missing.
                        return inicio > cadena.Value.Length ? -1 : cadena.Value.IndexOf(Arg(1).AsString, inicio, StringComparison.Ordinal);
                    }
                default:
                    // Any aggregation operator not handled above throws here, while MongoDB knows
                    // many more.
                    throw new MongoError(168, "InvalidPipelineOperator", $"Unrecognized expression '{operador.Name}'");
            }
        }

        // A field path in an expression: through an array it gives the array of the values found.
        private static BsonValue Campo(BsonValue actual, string ruta)
        {
            foreach (var parte in ruta.Split('.'))
            {
                actual = actual switch
                {
                    BsonDocument documento => documento.GetValue(parte, null),
                    BsonArray arreglo => new BsonArray(arreglo.OfType<BsonDocument>().Where(d => d.Contains(parte)).Select(d => d[parte])),
                    _ => null
                };
            }
            return actual;
        }

        private static bool Verdadero(BsonValue valor)
            => valor != null && !valor.IsBsonNull && !valor.IsBsonUndefined && !(valor.IsBoolean && !valor.AsBoolean) && !(valor.IsNumeric && valor.ToDouble() == 0);

        // MongoDB's order of BSON types; numbers of every kind compare with each other.
        private static int Grupo(BsonValue valor) => valor?.BsonType switch
        {
            null or BsonType.Null or BsonType.Undefined => 1,
            BsonType.MinKey => 0,
            BsonType.Int32 or BsonType.Int64 or BsonType.Double or BsonType.Decimal128 => 2,
            BsonType.String or BsonType.Symbol => 3,
            BsonType.Document => 4,
            BsonType.Array => 5,
            BsonType.Binary => 6,
            BsonType.ObjectId => 7,
            BsonType.Boolean => 8,
            BsonType.DateTime => 9,
            BsonType.Timestamp => 10,
            BsonType.RegularExpression => 11,
            BsonType.MaxKey => 13,
            _ => 12
        };

        public static int Comparar(BsonValue a, BsonValue b)
        {
            int grupoA = Grupo(a), grupoB = Grupo(b);
            if (grupoA != grupoB) return grupoA.CompareTo(grupoB);
            switch (grupoA)
            {
                case 2:
                    // Two integers compare exactly, but any pairing with a double or Decimal128
                    // goes through double. Integers past 2^53 or Decimal128 digits beyond double
                    // precision can then compare equal here where MongoDB tells them apart.
                    return (a.IsInt32 || a.IsInt64) && (b.IsInt32 || b.IsInt64)
                        ? a.ToInt64().CompareTo(b.ToInt64())
                        : a.ToDouble().CompareTo(b.ToDouble());
                case 3:
                    return string.CompareOrdinal(a.ToString(), b.ToString());
                case 4:
                    {
                        var x = a.AsBsonDocument;
                        var y = b.AsBsonDocument;
                        for (var i = 0; i < Math.Min(x.ElementCount, y.ElementCount); i++)
                        {
                            var c = string.CompareOrdinal(x.GetElement(i).Name, y.GetElement(i).Name);
                            if (c == 0) c = Comparar(x[i], y[i]);
                            if (c != 0) return c;
                        }
                        return x.ElementCount.CompareTo(y.ElementCount);
                    }
                case 5:
                    {
                        var x = a.AsBsonArray;
                        var y = b.AsBsonArray;
                        for (var i = 0; i < Math.Min(x.Count, y.Count); i++)
                        {
                            var c = Comparar(x[i], y[i]);
                            if (c != 0) return c;
                        }
                        return x.Count.CompareTo(y.Count);
                    }
                case 6:
                    {
                        var x = a.AsBsonBinaryData;
                        var y = b.AsBsonBinaryData;
                        var c = x.Bytes.Length.CompareTo(y.Bytes.Length);
                        if (c == 0) c = x.SubType.CompareTo(y.SubType);
                        return c != 0 ? c : x.Bytes.AsSpan().SequenceCompareTo(y.Bytes);
                    }
                case 7:
                    return a.AsObjectId.CompareTo(b.AsObjectId);
                case 8:
                    return a.AsBoolean.CompareTo(b.AsBoolean);
                case 9:
                    return a.AsBsonDateTime.MillisecondsSinceEpoch.CompareTo(b.AsBsonDateTime.MillisecondsSinceEpoch);
                case 10:
                    return a.AsBsonTimestamp.Value.CompareTo(b.AsBsonTimestamp.Value);
                case 11:
                    {
                        var c = string.CompareOrdinal(a.AsBsonRegularExpression.Pattern, b.AsBsonRegularExpression.Pattern);
                        return c != 0 ? c : string.CompareOrdinal(a.AsBsonRegularExpression.Options, b.AsBsonRegularExpression.Options);
                    }
                case 12:
                    return string.CompareOrdinal(a.ToString(), b.ToString());
                default:
                    return 0;
            }
        }

        // Stable sort; an array sorts by its least element ascending and its greatest descending.
        public static IEnumerable<BsonDocument> Ordenar(IEnumerable<BsonDocument> documentos, BsonDocument orden)
            => documentos.OrderBy(d => d, Comparer<BsonDocument>.Create((x, y) =>
            {
                foreach (var campo in orden)
                {
                    var descendente = campo.Value.ToDouble() < 0;
                    var c = Comparar(Clave(x, campo.Name, descendente), Clave(y, campo.Name, descendente));
                    if (c != 0) return descendente ? -c : c;
                }
                return 0;
            }));

        private static BsonValue Clave(BsonDocument documento, string ruta, bool descendente)
        {
            var candidatos = Valores(documento, ruta)
                .SelectMany(v => v is BsonArray arreglo && arreglo.Count > 0 ? arreglo.Values : new[] { v ?? BsonNull.Value })
                .ToList();
            var clave = candidatos[0];
            foreach (var candidato in candidatos)
                if (descendente ? Comparar(candidato, clave) > 0 : Comparar(candidato, clave) < 0) clave = candidato;
            return clave;
        }

        // {campo: 0, ...} leaves out those fields (dotted paths too); {campo: 1, ...} keeps only those
        // top-level fields and _id unless it is set to 0.
        public static BsonDocument Proyectar(BsonDocument documento, BsonDocument proyeccion)
        {
            if (proyeccion == null || proyeccion.ElementCount == 0) return documento;

            var incluidos = proyeccion.Where(e => e.Value.ToBoolean()).Select(e => e.Name).ToHashSet();
            if (incluidos.Count == 0 || incluidos.SetEquals(new[] { "_id" }))
            {
                var copia = documento.DeepClone().AsBsonDocument;
                foreach (var campo in proyeccion) Quitar(copia, campo.Name.Split('.'), 0);
                return copia;
            }

            // Inclusion keeps only top-level fields whose whole name is listed, so a dotted path
            // such as a.b keeps nothing, unlike MongoDB. A field set to 0 beside included ones is
            // just left out, where MongoDB rejects the mixed projection.
            if (!proyeccion.Contains("_id")) incluidos.Add("_id");
            var resultado = new BsonDocument();
            foreach (var elemento in documento)
                if (incluidos.Contains(elemento.Name)) resultado.Add(elemento);
            return resultado;
        }

        private static void Quitar(BsonValue actual, string[] partes, int i)
        {
            if (actual is BsonDocument documento)
            {
                if (i == partes.Length - 1) documento.Remove(partes[i]);
                else if (documento.TryGetValue(partes[i], out var valor)) Quitar(valor, partes, i + 1);
            }
            else if (actual is BsonArray arreglo)
            {
                foreach (var elemento in arreglo) Quitar(elemento, partes, i);
            }
        }

        public static bool EsReemplazo(BsonDocument cambios) => !EsOperadores(cambios);

        // The document after an update: a replacement keeps the _id, operators change a copy.
        public static BsonDocument Actualizar(BsonDocument documento, BsonDocument cambios)
        {
            BsonDocument nuevo;
            if (EsReemplazo(cambios))
            {
                nuevo = new BsonDocument("_id", documento["_id"]);
                foreach (var elemento in cambios)
                    if (elemento.Name != "_id") nuevo.Add(elemento);
            }
            else
            {
                nuevo = documento.DeepClone().AsBsonDocument;
                Aplicar(nuevo, cambios, false);
            }
            if (cambios.TryGetValue("_id", out var id) && Comparar(id, documento["_id"]) != 0 || !nuevo["_id"].Equals(documento["_id"]))
                throw new MongoError(66, "ImmutableField", "Performing an update on the path '_id' would modify the immutable field '_id'");
            return nuevo;
        }

        // The document an upsert inserts: the equality fields of the filter, then the update.
        public static BsonDocument NuevoPorUpsert(BsonDocument filtro, BsonDocument cambios)
        {
            var nuevo = new BsonDocument();
            if (EsReemplazo(cambios))
            {
                if (!cambios.Contains("_id") && filtro.TryGetValue("_id", out var id) && !EsOperadores(id)) nuevo.Add("_id", id);
                nuevo.AddRange(cambios);
                return nuevo;
            }
            CamposDeIgualdad(filtro, nuevo);
            Aplicar(nuevo, cambios, true);
            return nuevo;
        }

        private static void CamposDeIgualdad(BsonDocument filtro, BsonDocument nuevo)
        {
            foreach (var condicion in filtro)
            {
                if (condicion.Name == "$and")
                    foreach (var parte in condicion.Value.AsBsonArray) CamposDeIgualdad(parte.AsBsonDocument, nuevo);
                else if (condicion.Name.StartsWith('$') || condicion.Value is BsonRegularExpression) continue;
                else if (!EsOperadores(condicion.Value)) Asignar(nuevo, condicion.Name, condicion.Value);
                else if (condicion.Value.AsBsonDocument.TryGetValue("$eq", out var valor)) Asignar(nuevo, condicion.Name, valor);
            }
        }

        private static void Aplicar(BsonDocument documento, BsonDocument cambios, bool insertando)
        {
            foreach (var operador in cambios)
            {
                switch (operador.Name)
                {
                    case "$set":
                        foreach (var campo in operador.Value.AsBsonDocument) Asignar(documento, campo.Name, campo.Value);
                        break;
                    case "$setOnInsert":
                        if (insertando)
                            foreach (var campo in operador.Value.AsBsonDocument) Asignar(documento, campo.Name, campo.Value);
                        break;
                    default:
                        // Only $set and $setOnInsert are applied, so $unset, $inc, $push and the
                        // other MongoDB update operators throw FailedToParse here.
                        throw new MongoError(9, "FailedToParse", $"Unknown modifier: {operador.Name}");
                }
            }
        }

        private static void Asignar(BsonDocument documento, string ruta, BsonValue valor)
        {
            var partes = ruta.Split('.');
            BsonValue actual = documento;
            for (var i = 0; i < partes.Length; i++)
            {
                var ultimo = i == partes.Length - 1;
                if (actual is BsonDocument contenedor)
                {
                    if (ultimo)
                    {
                        contenedor[partes[i]] = valor;
                        return;
                    }
                    if (!contenedor.TryGetValue(partes[i], out var siguiente))
                    {
                        siguiente = new BsonDocument();
                        contenedor[partes[i]] = siguiente;
                    }
                    actual = siguiente;
                }
                else if (actual is BsonArray arreglo && int.TryParse(partes[i], out var indice))
                {
                    while (arreglo.Count <= indice) arreglo.Add(BsonNull.Value);
                    if (ultimo)
                    {
                        arreglo[indice] = valor;
                        return;
                    }
                    if (arreglo[indice].IsBsonNull) arreglo[indice] = new BsonDocument();
                    actual = arreglo[indice];
                }
                else
                {
                    throw new MongoError(28, "PathNotViable", $"Cannot create field '{partes[i]}' in element {actual}");
                }
            }
        }
    }
}
