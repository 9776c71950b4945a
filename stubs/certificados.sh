#!/usr/bin/env bash
# Prepara os certificados de teste (não é parte da biblioteca): uma CA de teste, o certificado do
# serviço substituto stubs/ServicoWeb (CN=localhost, servidor.pfx) e o do cliente (cliente.pfx,
# senha 1234), em stubs/certificados/. Depois ajusta o Mono do usuário como uma máquina Windows:
# confia na CA, instala cliente.pfx no repositório pessoal e o expõe sob o nome "MY" que o código
# abre. Imprime o serial do certificado do cliente. Rode a partir da raiz do repositório.
set -euo pipefail
dir=stubs/certificados
mkdir -p "$dir"
cd "$dir"
pkcs12() { # nome: junta nome.pem e nome.key em nome.pfx, num formato que o Mono 6.8 lê
  openssl pkcs12 -export -in "$1.pem" -inkey "$1.key" -out "$1.pfx" -passout pass:1234 \
    -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1
}
chave() { # nome: uma chave RSA cujos números privados têm todos o tamanho cheio; a de um
  # certificado do repositório com um deles mais curto (um byte 00 à frente) o Mono perde
  while :; do
    openssl genrsa -traditional -out "$1.key" 2048 2>/dev/null
    [ "$(openssl asn1parse -in "$1.key" | awk '/INTEGER/ { sub(/.*:/, ""); printf "%d ", length }')" \
      = "2 512 6 512 256 256 256 256 256 " ] && break
  done
}
assina() { # nome subject extensões
  chave "$1"
  openssl req -new -key "$1.key" -out "$1.csr" -subj "$2" 2>/dev/null
  openssl x509 -req -in "$1.csr" -CA ca.pem -CAkey ca.key -CAcreateserial -days 3650 \
    -out "$1.pem" -extfile <(printf '%s\n' "$3") 2>/dev/null
  pkcs12 "$1"
}
# Um nome novo a cada vez: cert-sync troca a CA confiada de antes, e com o mesmo nome (o mesmo
# hash de arquivo) apagaria também a nova.
openssl req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.pem -days 3650 \
  -subj "/CN=EscrituradorDll CA de Teste $(openssl rand -hex 4)" 2>/dev/null
assina servidor "/CN=localhost" "subjectAltName=DNS:localhost"
assina cliente "/CN=Cliente de Teste" "extendedKeyUsage=clientAuth"

cert-sync --quiet --user ca.pem
certmgr -add -c -p 1234 My cliente.pfx >/dev/null
ln -sfn My ~/.config/.mono/certs/MY
openssl x509 -noout -serial -in cliente.pem | cut -d= -f2
