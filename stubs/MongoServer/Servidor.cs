/*
 * Stands in for a MongoDB server's command layer: answers the commands MongoDB.Driver 3.x sends for
 * the server's collections, as a standalone server without authentication: the handshake
 * (hello/isMaster, ping, buildInfo, endSessions), find/getMore/killCursors, insert, update (upsert,
 * operators or replacement), delete, aggregate as CountDocuments sends it ($match, $skip, $limit,
 * $group with $sum), createIndexes and listCollections. One command runs at a time.
 */
using MongoDB.Bson;

namespace MongoServer
{
    public class Servidor
    {
        // MongoDB's limit on a reply document, which a batch of results must fit in.
        private const int MaximoDocumento = 16 * 1024 * 1024;
        private const int LoteInicial = 101;

        private readonly Almacen almacen;
        /// <summary>
        /// Cursors stay here until they are exhausted or named in killCursors. A real server also
        /// closes cursors that are left idle past its timeout.
        /// </summary>
        private readonly Dictionary<long, Cursor> cursores = new();

        private class Cursor
        {
            public string Ns;
            public List<BsonDocument> Documentos;
            public int Posicion;
        }

        public Servidor(Almacen almacen)
        {
            this.almacen = almacen;
        }

        public BsonDocument Ejecutar(BsonDocument comando, string baseDeDatos, int conexion)
        {
            var nombre = comando.GetElement(0).Name;
            try
            {
                lock (almacen)
                {
                    switch (nombre.ToLowerInvariant())
                    {
                        case "hello":
                        case "ismaster":
                            return Saludo(nombre, conexion);
                        case "ping":
                        // endSessions ends nothing here, and no session is tracked by any command.
                        // A real server keeps its sessions and closes the ones named here.
                        case "endsessions":
                            return Correcto();
                        case "buildinfo":
                            return new BsonDocument { { "version", "7.0.0" }, { "versionArray", new BsonArray { 7, 0, 0, 0 } }, { "maxBsonObjectSize", MaximoDocumento }, { "ok", 1.0 } };
                        case "find":
                            return Buscar(comando, baseDeDatos);
                        case "getmore":
                            return SiguienteLote(comando);
                        case "killcursors":
                            return CerrarCursores(comando);
                        case "insert":
                            return Insertar(comando, baseDeDatos);
                        case "update":
                            return Actualizar(comando, baseDeDatos);
                        case "delete":
                            return Borrar(comando, baseDeDatos);
                        case "aggregate":
                            return Agregar(comando, baseDeDatos);
                        case "createindexes":
                            return CrearIndices(comando, baseDeDatos);
                        case "listcollections":
                            return ListarColecciones(comando, baseDeDatos);
                        default:
                            throw new MongoError(59, "CommandNotFound", $"no such command: '{nombre}'");
                    }
                }
            }
            catch (MongoError error)
            {
                return new BsonDocument { { "ok", 0.0 }, { "errmsg", error.Message }, { "code", error.Codigo }, { "codeName", error.NombreCodigo } };
            }
            catch (Exception error) when (error is InvalidCastException or KeyNotFoundException or FormatException or ArgumentException)
            {
                // A command whose fields are not of the expected shape, as MongoDB reports it.
                return new BsonDocument { { "ok", 0.0 }, { "errmsg", error.Message }, { "code", 2 }, { "codeName", "BadValue" } };
            }
        }

        private static BsonDocument Correcto() => new("ok", 1.0);

        private static BsonDocument Saludo(string nombre, int conexion) => new()
        {
            { "helloOk", true },
            { nombre == "hello" ? "isWritablePrimary" : "ismaster", true },
            { "maxBsonObjectSize", MaximoDocumento },
            { "maxMessageSizeBytes", 48000000 },
            { "maxWriteBatchSize", 100000 },
            { "localTime", DateTime.UtcNow },
            { "logicalSessionTimeoutMinutes", 30 },
            { "connectionId", conexion },
            { "minWireVersion", 0 },
            { "maxWireVersion", 21 },
            { "readOnly", false },
            { "ok", 1.0 }
        };

        private IEnumerable<BsonDocument> Documentos(string baseDeDatos, string nombre)
            => almacen.Buscar(baseDeDatos, nombre)?.Registros.Select(r => r.Documento) ?? Enumerable.Empty<BsonDocument>();

        private BsonDocument Buscar(BsonDocument comando, string baseDeDatos)
        {
            var nombre = comando["find"].AsString;
            var filtro = comando.GetValue("filter", new BsonDocument()).AsBsonDocument;
            var documentos = Documentos(baseDeDatos, nombre).Where(d => Consultas.Cumple(d, filtro));
            if (comando.TryGetValue("sort", out var orden)) documentos = Consultas.Ordenar(documentos, orden.AsBsonDocument);
            if (comando.TryGetValue("skip", out var saltar)) documentos = documentos.Skip(saltar.ToInt32());
            var limite = comando.GetValue("limit", 0).ToInt32();
            if (limite != 0) documentos = documentos.Take(Math.Abs(limite));
            var proyeccion = comando.GetValue("projection", BsonNull.Value) as BsonDocument;

            var cursor = new Cursor { Ns = baseDeDatos + "." + nombre, Documentos = documentos.Select(d => Consultas.Proyectar(d, proyeccion)).ToList() };
            var unLote = comando.GetValue("singleBatch", false).ToBoolean() || limite < 0;
            return Lote(cursor, 0, TamanoLote(comando) ?? LoteInicial, unLote, "firstBatch");
        }

        private static int? TamanoLote(BsonDocument comando)
            => comando.TryGetValue("batchSize", out var tamano) ? tamano.ToInt32() : null;

        private BsonDocument SiguienteLote(BsonDocument comando)
        {
            // The getMore "collection" field is never compared with the cursor's namespace here. A
            // real server rejects a getMore whose collection differs from the cursor's.
            var id = comando["getMore"].ToInt64();
            if (!cursores.TryGetValue(id, out var cursor))
                throw new MongoError(43, "CursorNotFound", $"cursor id {id} not found");
            var tamano = TamanoLote(comando);
            return Lote(cursor, id, tamano == 0 ? null : tamano, false, "nextBatch");
        }

        // Takes up to tamano documents (null: no count) that fit in one reply; the cursor stays open while any remain.
        private BsonDocument Lote(Cursor cursor, long id, int? tamano, bool unLote, string campo)
        {
            var lote = new BsonArray();
            long bytes = 0;
            while (cursor.Posicion < cursor.Documentos.Count && (tamano == null || lote.Count < tamano))
            {
                var crudo = new RawBsonDocument(cursor.Documentos[cursor.Posicion].ToBson());
                if (lote.Count > 0 && bytes + crudo.Slice.Length > MaximoDocumento - 16 * 1024) break;
                lote.Add(crudo);
                bytes += crudo.Slice.Length;
                cursor.Posicion++;
            }

            if (unLote || cursor.Posicion >= cursor.Documentos.Count)
            {
                cursores.Remove(id);
                id = 0;
            }
            else if (id == 0)
            {
                do id = Random.Shared.NextInt64(1, long.MaxValue); while (cursores.ContainsKey(id));
                cursores[id] = cursor;
            }

            return new BsonDocument
            {
                { "cursor", new BsonDocument { { campo, lote }, { "id", new BsonInt64(id) }, { "ns", cursor.Ns } } },
                { "ok", 1.0 }
            };
        }

        private BsonDocument CerrarCursores(BsonDocument comando)
        {
            var cerrados = new BsonArray();
            var desconocidos = new BsonArray();
            foreach (var id in comando["cursors"].AsBsonArray)
                (cursores.Remove(id.ToInt64()) ? cerrados : desconocidos).Add(id);
            return new BsonDocument
            {
                { "cursorsKilled", cerrados }, { "cursorsNotFound", desconocidos },
                { "cursorsAlive", new BsonArray() }, { "cursorsUnknown", new BsonArray() }, { "ok", 1.0 }
            };
        }

        private static BsonDocument ErrorDeEscritura(int indice, MongoError error)
            => new() { { "index", indice }, { "code", error.Codigo }, { "errmsg", error.Message } };

        private static BsonDocument ResultadoDeEscritura(BsonDocument resultado, BsonArray errores)
        {
            if (errores.Count > 0) resultado["writeErrors"] = errores;
            resultado["ok"] = 1.0;
            return resultado;
        }

        private BsonDocument Insertar(BsonDocument comando, string baseDeDatos)
        {
            var coleccion = almacen.Obtener(baseDeDatos, comando["insert"].AsString, out _);
            var ordenado = comando.GetValue("ordered", true).ToBoolean();
            var documentos = comando["documents"].AsBsonArray;
            var errores = new BsonArray();
            var insertados = 0;
            for (var i = 0; i < documentos.Count; i++)
            {
                try
                {
                    coleccion.Insertar(documentos[i].AsBsonDocument);
                    insertados++;
                }
                catch (MongoError error)
                {
                    errores.Add(ErrorDeEscritura(i, error));
                    if (ordenado) break;
                }
            }
            return ResultadoDeEscritura(new BsonDocument("n", insertados), errores);
        }

        private BsonDocument Actualizar(BsonDocument comando, string baseDeDatos)
        {
            var nombre = comando["update"].AsString;
            var ordenado = comando.GetValue("ordered", true).ToBoolean();
            var actualizaciones = comando["updates"].AsBsonArray;
            var errores = new BsonArray();
            var insertados = new BsonArray();
            int encontrados = 0, modificados = 0;
            for (var i = 0; i < actualizaciones.Count; i++)
            {
                var actualizacion = actualizaciones[i].AsBsonDocument;
                try
                {
                    var filtro = actualizacion["q"].AsBsonDocument;
                    if (actualizacion["u"] is not BsonDocument cambios)
                        throw new MongoError(9, "FailedToParse", "update pipelines are not served here");
                    var coleccion = almacen.Buscar(baseDeDatos, nombre);
                    var registros = coleccion?.Registros.Where(r => Consultas.Cumple(r.Documento, filtro)).ToList() ?? new List<Registro>();
                    if (!actualizacion.GetValue("multi", false).ToBoolean()) registros = registros.Take(1).ToList();
                    if (Consultas.EsReemplazo(cambios) && actualizacion.GetValue("multi", false).ToBoolean())
                        throw new MongoError(9, "FailedToParse", "multi update is not supported for replacement-style update");

                    if (registros.Count == 0 && actualizacion.GetValue("upsert", false).ToBoolean())
                    {
                        var nuevo = Consultas.NuevoPorUpsert(filtro, cambios);
                        almacen.Obtener(baseDeDatos, nombre, out _).Insertar(nuevo);
                        insertados.Add(new BsonDocument { { "index", i }, { "_id", nuevo["_id"] } });
                        encontrados++;
                    }
                    foreach (var registro in registros)
                    {
                        var nuevo = Consultas.Actualizar(registro.Documento, cambios);
                        encontrados++;
                        if (nuevo.Equals(registro.Documento)) continue;
                        coleccion.Reemplazar(registro, nuevo);
                        modificados++;
                    }
                }
                catch (MongoError error)
                {
                    errores.Add(ErrorDeEscritura(i, error));
                    if (ordenado) break;
                }
            }
            var resultado = new BsonDocument { { "n", encontrados }, { "nModified", modificados } };
            if (insertados.Count > 0) resultado["upserted"] = insertados;
            return ResultadoDeEscritura(resultado, errores);
        }

        private BsonDocument Borrar(BsonDocument comando, string baseDeDatos)
        {
            var coleccion = almacen.Buscar(baseDeDatos, comando["delete"].AsString);
            var borrados = 0;
            foreach (var borrado in comando["deletes"].AsBsonArray.Select(b => b.AsBsonDocument))
            {
                if (coleccion == null) break;
                var filtro = borrado["q"].AsBsonDocument;
                var registros = coleccion.Registros.Where(r => Consultas.Cumple(r.Documento, filtro));
                // A real server accepts only 0 or 1 as a delete's limit and rejects any other
                // value. Here every value other than 1 deletes all matches.
                if (borrado.GetValue("limit", 0).ToInt32() == 1) registros = registros.Take(1);
                foreach (var registro in registros.ToList())
                {
                    coleccion.Borrar(registro);
                    borrados++;
                }
            }
            return ResultadoDeEscritura(new BsonDocument("n", borrados), new BsonArray());
        }

        private BsonDocument Agregar(BsonDocument comando, string baseDeDatos)
        {
            var nombre = comando["aggregate"].AsString;
            var documentos = Documentos(baseDeDatos, nombre);
            foreach (var etapa in comando["pipeline"].AsBsonArray.Select(e => e.AsBsonDocument.GetElement(0)))
            {
                documentos = etapa.Name switch
                {
                    "$match" => documentos.Where(d => Consultas.Cumple(d, etapa.Value.AsBsonDocument)).ToList(),
                    "$skip" => documentos.Skip(etapa.Value.ToInt32()).ToList(),
                    "$limit" => documentos.Take(etapa.Value.ToInt32()).ToList(),
                    "$group" => Agrupar(documentos, etapa.Value.AsBsonDocument),
                    _ => throw new MongoError(40324, "Location40324", $"Unrecognized pipeline stage name: '{etapa.Name}'")
                };
            }
            var cursor = new Cursor { Ns = baseDeDatos + "." + nombre, Documentos = documentos.ToList() };
            var opciones = comando.GetValue("cursor", new BsonDocument()).AsBsonDocument;
            return Lote(cursor, 0, TamanoLote(opciones) ?? LoteInicial, false, "firstBatch");
        }

        // {_id: <expression>, campo: {$sum: <expression>}, ...}; "$ruta" reads a field, anything else
        // is a constant. CountDocuments sends {_id: 1, n: {$sum: 1}}.
        private static List<BsonDocument> Agrupar(IEnumerable<BsonDocument> documentos, BsonDocument grupo)
        {
            var grupos = new List<BsonDocument>();
            foreach (var documento in documentos)
            {
                var clave = Valor(documento, grupo["_id"]);
                var destino = grupos.FirstOrDefault(g => Consultas.Comparar(g["_id"], clave) == 0);
                if (destino == null)
                {
                    destino = new BsonDocument("_id", clave);
                    grupos.Add(destino);
                }
                foreach (var acumulador in grupo.Where(e => e.Name != "_id"))
                {
                    var operacion = acumulador.Value.AsBsonDocument.GetElement(0);
                    if (operacion.Name != "$sum")
                        throw new MongoError(15952, "Location15952", $"unknown group operator '{operacion.Name}'");
                    var sumando = Valor(documento, operacion.Value);
                    var suma = destino.GetValue(acumulador.Name, 0);
                    if (!sumando.IsNumeric) sumando = 0;
                    destino[acumulador.Name] = (suma.IsInt32 || suma.IsInt64) && (sumando.IsInt32 || sumando.IsInt64)
                        ? Entero(suma.ToInt64() + sumando.ToInt64())
                        : suma.ToDouble() + sumando.ToDouble();
                }
            }
            return grupos;
        }

        private static BsonValue Entero(long valor) => valor is >= int.MinValue and <= int.MaxValue ? (int)valor : valor;

        private static BsonValue Valor(BsonDocument documento, BsonValue expresion)
            => expresion is BsonString ruta && ruta.Value.StartsWith('$')
                ? Consultas.Valores(documento, ruta.Value[1..])[0] ?? BsonNull.Value
                : expresion;

        private BsonDocument ListarColecciones(BsonDocument comando, string baseDeDatos)
        {
            var filtro = comando.GetValue("filter", new BsonDocument()).AsBsonDocument;
            var colecciones = almacen.Nombres(baseDeDatos)
                .Select(n => new BsonDocument { { "name", n }, { "type", "collection" }, { "options", new BsonDocument() }, { "info", new BsonDocument("readOnly", false) } })
                .Where(d => Consultas.Cumple(d, filtro))
                .ToList();
            var cursor = new Cursor { Ns = baseDeDatos + ".$cmd.listCollections", Documentos = colecciones };
            var opciones = comando.GetValue("cursor", new BsonDocument()).AsBsonDocument;
            return Lote(cursor, 0, TamanoLote(opciones), false, "firstBatch");
        }

        private BsonDocument CrearIndices(BsonDocument comando, string baseDeDatos)
        {
            var coleccion = almacen.Obtener(baseDeDatos, comando["createIndexes"].AsString, out var creada);
            var antes = coleccion.Indices.Count;
            foreach (var indice in comando["indexes"].AsBsonArray.Select(i => i.AsBsonDocument))
            {
                // Indexes are matched only by name here. A new name with the key of an existing
                // index is added as a second index, where a real server refuses it as a conflict.
                var existente = coleccion.Indices.FirstOrDefault(i => i["name"] == indice["name"]);
                if (existente == null) coleccion.AgregarIndice(indice);
                else if (!existente["key"].Equals(indice["key"]))
                    throw new MongoError(86, "IndexKeySpecsConflict", $"An existing index has the same name as the requested index: {indice["name"]}");
            }
            return new BsonDocument
            {
                { "createdCollectionAutomatically", creada }, { "numIndexesBefore", antes },
                { "numIndexesAfter", coleccion.Indices.Count }, { "ok", 1.0 }
            };
        }
    }
}
