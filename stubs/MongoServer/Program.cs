/*
 * Stands in for a MongoDB server (mongod) on this machine. Listens on 127.0.0.1 and answers
 * MongoDB.Driver over the MongoDB wire protocol: OP_MSG for every command, and the legacy OP_QUERY
 * form that the driver uses for its first handshake. The commands themselves are run by Servidor.
 *
 * Usage: MongoServer [--port 27017] [--data folder]
 * (or the environment variables MONGOSERVER_PORT and MONGOSERVER_DATA; the data folder defaults to
 * ./mongo-data). Prints one line once it accepts connections.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoServer;

const int OpReply = 1, OpQuery = 2004, OpMsg = 2013;

var puerto = int.Parse(Argumento("--port") ?? Environment.GetEnvironmentVariable("MONGOSERVER_PORT") ?? "27017");
var carpeta = Argumento("--data") ?? Environment.GetEnvironmentVariable("MONGOSERVER_DATA") ?? "mongo-data";

var servidor = new Servidor(new Almacen(carpeta));
var oyente = new TcpListener(IPAddress.Loopback, puerto);
oyente.Start();
Console.WriteLine($"MongoServer listening on 127.0.0.1:{puerto}, data in {Path.GetFullPath(carpeta)}");

var conexiones = 0;
while (true)
{
    var cliente = await oyente.AcceptTcpClientAsync();
    _ = Atender(cliente, Interlocked.Increment(ref conexiones));
}

string Argumento(string nombre)
{
    var i = Array.IndexOf(args, nombre);
    return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
}

async Task Atender(TcpClient cliente, int conexion)
{
    using (cliente)
    {
        var red = cliente.GetStream();
        var cabecera = new byte[16];
        try
        {
            while (true)
            {
                await red.ReadExactlyAsync(cabecera);
                var largo = BinaryPrimitives.ReadInt32LittleEndian(cabecera);
                var idPeticion = BinaryPrimitives.ReadInt32LittleEndian(cabecera.AsSpan(4));
                var opcode = BinaryPrimitives.ReadInt32LittleEndian(cabecera.AsSpan(12));
                var cuerpo = new byte[largo - 16];
                await red.ReadExactlyAsync(cuerpo);

                byte[] respuesta;
                if (opcode == OpMsg) respuesta = Mensaje(idPeticion, cuerpo, conexion);
                else if (opcode == OpQuery) respuesta = Consulta(idPeticion, cuerpo, conexion);
                else break;

                if (respuesta != null) await red.WriteAsync(respuesta);
            }
        }
        catch (EndOfStreamException) { }
        catch (IOException) { }
    }
}

// OP_MSG: flag bits, then sections: kind 0 is the command document, kind 1 a named sequence of
// documents (insert's "documents", update's "updates", delete's "deletes") that joins the command.
byte[] Mensaje(int idPeticion, byte[] cuerpo, int conexion)
{
    var banderas = BinaryPrimitives.ReadUInt32LittleEndian(cuerpo);
    var fin = cuerpo.Length - ((banderas & 1) != 0 ? 4 : 0);
    BsonDocument comando = null;
    var secuencias = new List<(string Nombre, BsonArray Documentos)>();
    var pos = 4;
    while (pos < fin)
    {
        var tipo = cuerpo[pos++];
        var tam = BinaryPrimitives.ReadInt32LittleEndian(cuerpo.AsSpan(pos));
        if (tipo == 0)
        {
            comando = Leer(cuerpo, pos, tam);
        }
        else
        {
            var p = pos + 4;
            var finNombre = Array.IndexOf(cuerpo, (byte)0, p);
            var nombre = Encoding.UTF8.GetString(cuerpo, p, finNombre - p);
            var documentos = new BsonArray();
            for (p = finNombre + 1; p < pos + tam; p += BinaryPrimitives.ReadInt32LittleEndian(cuerpo.AsSpan(p)))
                documentos.Add(Leer(cuerpo, p, BinaryPrimitives.ReadInt32LittleEndian(cuerpo.AsSpan(p))));
            secuencias.Add((nombre, documentos));
        }
        pos += tam;
    }
    foreach (var (nombre, documentos) in secuencias) comando[nombre] = documentos;

    var resultado = servidor.Ejecutar(comando, comando.GetValue("$db", "admin").AsString, conexion);
    // moreToCome: an unacknowledged write, which gets no reply.
    if ((banderas & 2) != 0) return null;

    var documento = resultado.ToBson();
    var salida = new byte[16 + 4 + 1 + documento.Length];
    Cabecera(salida, idPeticion, OpMsg);
    documento.CopyTo(salida, 21);
    return salida;
}

// OP_QUERY on "<db>.$cmd": the handshake before the driver knows the server speaks OP_MSG.
byte[] Consulta(int idPeticion, byte[] cuerpo, int conexion)
{
    var finNombre = Array.IndexOf(cuerpo, (byte)0, 4);
    var coleccion = Encoding.UTF8.GetString(cuerpo, 4, finNombre - 4);
    var pos = finNombre + 1 + 8;
    var consulta = Leer(cuerpo, pos, BinaryPrimitives.ReadInt32LittleEndian(cuerpo.AsSpan(pos)));
    if (consulta.TryGetValue("$query", out var envuelta)) consulta = envuelta.AsBsonDocument;

    var resultado = coleccion.EndsWith(".$cmd")
        ? servidor.Ejecutar(consulta, coleccion[..coleccion.IndexOf('.')], conexion)
        : new BsonDocument { { "$err", "OP_QUERY is only served for commands" }, { "code", 352 } };

    var documento = resultado.ToBson();
    var salida = new byte[16 + 20 + documento.Length];
    Cabecera(salida, idPeticion, OpReply);
    BinaryPrimitives.WriteInt32LittleEndian(salida.AsSpan(32), 1);
    documento.CopyTo(salida, 36);
    return salida;
}

static void Cabecera(byte[] salida, int respuestaA, int opcode)
{
    BinaryPrimitives.WriteInt32LittleEndian(salida, salida.Length);
    BinaryPrimitives.WriteInt32LittleEndian(salida.AsSpan(4), Random.Shared.Next());
    BinaryPrimitives.WriteInt32LittleEndian(salida.AsSpan(8), respuestaA);
    BinaryPrimitives.WriteInt32LittleEndian(salida.AsSpan(12), opcode);
}

static BsonDocument Leer(byte[] datos, int pos, int tam)
    => BsonSerializer.Deserialize<BsonDocument>(new MemoryStream(datos, pos, tam));
