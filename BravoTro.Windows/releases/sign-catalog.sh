#!/usr/bin/env bash
# Writes BravoTro's Development release catalog: <releases>/catalog.json beside BravoTro.exe, listing the packages
# the build put in <releases>/packages/ (name, version, length, SHA-256, format; unsigned pilot packages, which the
# catalog verifier allows only in Development), signed RSA-PSS SHA-256 with the local Development key beside this
# script (catalog-dev-key.pem, Development only; its public half is ../Trust/catalog-public.pem, embedded in BravoTro).
# Each entry's HTTPS Url, which the verifier requires, is not served: BravoTro reads this local bundle and never downloads.
# Called by the build (BravoTro.Windows.csproj, target ReleaseBundle): sign-catalog.sh <releases> <version>
set -euo pipefail
releases="$1" version="$2" key="$(dirname "$0")/catalog-dev-key.pem"
package() { # component format file
  local file="$releases/packages/$3"
  printf '{"Component":"%s","Version":"%s","FileName":"%s","Url":"https://dev.accounting.example/bravotro/releases/%s","Length":%s,"Sha256":"%s","Format":"%s","UnsignedPilot":true}' \
    "$1" "$version" "$3" "$3" "$(stat -c %s "$file")" "$(sha256sum "$file" | cut -d' ' -f1)" "$2"
}
payload=$(printf '{"SchemaVersion":1,"Channel":"Development","IssuedAt":"%s","ExpiresAt":"%s","Packages":[%s,%s]}' \
  "$(date -u +%FT%T+00:00)" "$(date -u -d '+1 year' +%FT%T+00:00)" \
  "$(package PrintAgent Zip "BrimezoPrintAgent-$version.zip")" "$(package Support Executable "BrimezoSoporte-$version.exe")")
signature=$(printf '%s' "$payload" | openssl dgst -sha256 -sign "$key" -sigopt rsa_padding_mode:pss -sigopt rsa_pss_saltlen:digest | base64 -w0)
printf '{"PayloadBase64":"%s","SignatureBase64":"%s"}' "$(printf '%s' "$payload" | base64 -w0)" "$signature" > "$releases/catalog.json"
