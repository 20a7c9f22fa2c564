/*
 * Stands in for a MongoDB server's storage engine: the databases and collections held in memory and
 * kept in a data folder, one folder per collection and one BSON file per document (numbered in
 * insertion order), plus the collection's index specifications, so a restart reads them back.
 * Unique indexes (always the one on _id) reject a duplicate with error 11000, as MongoDB does.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace MongoServer
{
    public class Registro
    {
        public long Numero { get; init; }
        public BsonDocument Documento { get; set; }
    }

    public class Coleccion
    {
        private const string ArchivoIndices = "indexes.bson";
        private readonly string carpeta;
        private long siguiente = 1;

        public Coleccion(string ns, string carpeta)
        {
            Ns = ns;
            this.carpeta = carpeta;
            if (File.Exists(Path.Combine(carpeta, ArchivoIndices)))
            {
                var guardados = BsonSerializer.Deserialize<BsonDocument>(File.ReadAllBytes(Path.Combine(carpeta, ArchivoIndices)));
                Indices.AddRange(guardados["indexes"].AsBsonArray.Select(i => i.AsBsonDocument));
            }
            else
            {
                Directory.CreateDirectory(carpeta);
                Indices.Add(new BsonDocument { { "v", 2 }, { "key", new BsonDocument("_id", 1) }, { "name", "_id_" } });
                GuardarIndices();
            }

            foreach (var archivo in Directory.GetFiles(carpeta, "*.bson"))
            {
                if (!long.TryParse(Path.GetFileNameWithoutExtension(archivo), out var numero)) continue;
                Registros.Add(new Registro { Numero = numero, Documento = BsonSerializer.Deserialize<BsonDocument>(File.ReadAllBytes(archivo)) });
                siguiente = Math.Max(siguiente, numero + 1);
            }
            Registros.Sort((a, b) => a.Numero.CompareTo(b.Numero));
        }

        public string Ns { get; }
        public List<Registro> Registros { get; } = new();
        public List<BsonDocument> Indices { get; } = new();

        public void Insertar(BsonDocument documento)
        {
            if (!documento.Contains("_id")) documento.InsertAt(0, new BsonElement("_id", ObjectId.GenerateNewId()));
            foreach (var indice in Indices) VerificarUnico(indice, documento, null);
            var registro = new Registro { Numero = siguiente++, Documento = documento };
            Registros.Add(registro);
            Guardar(registro);
        }

        public void Reemplazar(Registro registro, BsonDocument documento)
        {
            foreach (var indice in Indices) VerificarUnico(indice, documento, registro);
            registro.Documento = documento;
            Guardar(registro);
        }

        public void Borrar(Registro registro)
        {
            Registros.Remove(registro);
            File.Delete(Ruta(registro));
        }

        public void AgregarIndice(BsonDocument indice)
        {
            // An index already present is added again here, unlike MongoDB, where creating an
            // identical index does nothing.
            foreach (var registro in Registros) VerificarUnico(indice, registro.Documento, registro);
            Indices.Add(indice);
            GuardarIndices();
        }

        public void VerificarUnico(BsonDocument indice, BsonDocument documento, Registro excepto)
        {
            // Only the _id index and those marked unique are checked, and sparse and
            // partialFilterExpression options are ignored, unlike MongoDB, which skips the
            // documents such an index does not cover.
            if (indice["name"] != "_id_" && !indice.GetValue("unique", false).ToBoolean()) return;
            var campos = indice["key"].AsBsonDocument;
            var clave = Clave(documento, campos);
            foreach (var registro in Registros)
            {
                if (registro != excepto && Consultas.Comparar(Clave(registro.Documento, campos), clave) == 0)
                    throw new MongoError(11000, "DuplicateKey",
                        $"E11000 duplicate key error collection: {Ns} index: {indice["name"]} dup key: {clave.ToJson()}");
            }
        }

        /// <summary>
        /// Each field takes only the first value its path yields, so an array field counts as one
        /// key, unlike MongoDB's multikey indexes, where every element is a key of its own and [1,
        /// 2] and [2, 3] would collide on 2.
        /// </summary>
        private static BsonArray Clave(BsonDocument documento, BsonDocument campos)
            => new(campos.Names.Select(campo => Consultas.Valores(documento, campo)[0] ?? BsonNull.Value));

        private string Ruta(Registro registro) => Path.Combine(carpeta, registro.Numero.ToString("D12") + ".bson");

        // Written beside and moved into place, so a file is always whole.
        private void Guardar(Registro registro) => Escribir(Ruta(registro), registro.Documento);

        private void GuardarIndices() => Escribir(Path.Combine(carpeta, ArchivoIndices), new BsonDocument("indexes", new BsonArray(Indices)));

        private static void Escribir(string ruta, BsonDocument documento)
        {
            var temporal = ruta + ".tmp";
            File.WriteAllBytes(temporal, documento.ToBson());
            File.Move(temporal, ruta, true);
        }
    }

    public class Almacen
    {
        private readonly string raiz;
        private readonly Dictionary<string, Coleccion> colecciones = new();

        public Almacen(string raiz)
        {
            this.raiz = raiz;
            Directory.CreateDirectory(raiz);
            foreach (var carpetaBase in Directory.GetDirectories(raiz))
                foreach (var carpeta in Directory.GetDirectories(carpetaBase))
                {
                    var ns = Uri.UnescapeDataString(Path.GetFileName(carpetaBase)) + "." + Uri.UnescapeDataString(Path.GetFileName(carpeta));
                    colecciones[ns] = new Coleccion(ns, carpeta);
                }
        }

        public IEnumerable<string> Nombres(string baseDeDatos)
            => colecciones.Keys.Where(ns => ns.StartsWith(baseDeDatos + ".")).Select(ns => ns[(baseDeDatos.Length + 1)..]);

        public Coleccion Buscar(string baseDeDatos, string nombre)
            => colecciones.GetValueOrDefault(baseDeDatos + "." + nombre);

        // Like MongoDB, a collection comes into being with its first write or index.
        public Coleccion Obtener(string baseDeDatos, string nombre, out bool creada)
        {
            var ns = baseDeDatos + "." + nombre;
            creada = !colecciones.TryGetValue(ns, out var coleccion);
            if (creada)
            {
                coleccion = new Coleccion(ns, Path.Combine(raiz, Uri.EscapeDataString(baseDeDatos), Uri.EscapeDataString(nombre)));
                colecciones[ns] = coleccion;
            }
            return coleccion;
        }
    }
}
