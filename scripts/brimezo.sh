#!/usr/bin/env bash
# Starts what the server needs on this machine, and the server itself.
#   scripts/brimezo.sh servicios   PostgreSQL (the SQL Server stand-in's database), the MongoDB stand-in and the
#                                  outside-services stand-in, in the background; does nothing for those already up.
#   scripts/brimezo.sh servidor    the same, then the server in the foreground on http://127.0.0.1:8080
#                                  (it serves the client at /; its schema is created on first start).
# Data lives under $BRIMEZO_DATA (default /var/lib/brimezo-dev, where the postgres user can reach it). Run as root (PostgreSQL runs as postgres).
set -euo pipefail
cd "$(dirname "$0")/.."
DATA="${BRIMEZO_DATA:-/var/lib/brimezo-dev}"
PG=/usr/lib/postgresql/15/bin
mkdir -p "$DATA"

esperar() { # host port
  for _ in $(seq 150); do (exec 3<>"/dev/tcp/$1/$2") 2>/dev/null && return 0; sleep 0.2; done
  echo "nothing answers on $1:$2" >&2; return 1
}
arriba() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }

servicios() {
  if ! arriba 5432; then
    if [ ! -s "$DATA/pg/PG_VERSION" ]; then
      mkdir -p "$DATA/pg"; chown postgres "$DATA/pg"; chmod 700 "$DATA/pg"
      su postgres -c "$PG/initdb -D '$DATA/pg' -U postgres -A trust -E UTF8 --locale=C.UTF-8" >/dev/null
    fi
    su postgres -c "$PG/pg_ctl -D '$DATA/pg' -l '$DATA/pg/server.log' -o '-k $DATA/pg -h 127.0.0.1 -p 5432' -w start" >/dev/null
  fi
  for p in stubs/MongoServer stubs/ServiciosExternos; do
    [ -f "$p/bin/Debug/net10.0/$(basename "$p").dll" ] || dotnet build "$p" -v q -nologo >/dev/null
  done
  if ! arriba 27017; then
    nohup dotnet stubs/MongoServer/bin/Debug/net10.0/MongoServer.dll --port 27017 --data "$DATA/mongo" \
      > "$DATA/mongoserver.log" 2>&1 &
    esperar 127.0.0.1 27017
  fi
  if ! arriba 5099; then
    # The PAC accounts the server sends: the demo account in test mode; in live mode FacturaController's
    # (invoices' complements, cancellations) and NominaTimbradoController's and FacturacionJob's.
    nohup dotnet stubs/ServiciosExternos/bin/Debug/net10.0/ServiciosExternos.dll --urls http://127.0.0.1:5099 \
      --Multifacturas:Usuarios:0=DEMO700101XXX:DEMO700101XXX --Multifacturas:Usuarios:1=PAC_USUARIO_PRODUCCION:PAC_PASSWORD_PRODUCCION \
      '--Multifacturas:Usuarios:2=<MULTIFACTURAS_USUARIO>:<MULTIFACTURAS_PASSWORD>' \
      > "$DATA/servicios-externos.log" 2>&1 &
    esperar 127.0.0.1 5099
  fi
}

export BRIMEZO_MONGODB_CONNECTION_STRING="${BRIMEZO_MONGODB_CONNECTION_STRING:-mongodb://127.0.0.1:27017/?directConnection=true}"
export BRIMEZO_MONGODB_DATABASE="${BRIMEZO_MONGODB_DATABASE:-BrimezoDev}"

case "${1:-}" in
  servicios) servicios ;;
  servidor)
    servicios
    dotnet build Brimezo.Server -v q -nologo -clp:ErrorsOnly
    # The server was written for Mexican Spanish machines (dates such as 31/1/2021 are parsed in that culture).
    cd Brimezo.Server && LANG=es_MX.UTF-8 ASPNETCORE_ENVIRONMENT="${ASPNETCORE_ENVIRONMENT:-Development}" exec dotnet bin/Debug/net10.0/Brimezo.Server.dll ;;
  *) echo "usage: $0 servicios|servidor" >&2; exit 2 ;;
esac
