#!/usr/bin/env bash
# Stand-in for the Windows certificate store with the token's certificates in it: a test CA and three
# user certificates with private keys in Mono's CurrentUser My store, the CA trusted:
#   valid   (UID=MST:0101234567, valid now), expired (UID=MST:0101234567, expired),
#   other   (UID=MST:0309999999, valid now).
# Files (keys, certificates, <name>.serial with the store's serial text) go to the folder $1.
# Each install starts Mono's CurrentUser store (~/.config/.mono) afresh: it is this stand-in's alone.
set -e
dir=${1:-/tmp/security/certs}
[ -f "$dir/installed" ] && exit 0
store=$HOME/.config/.mono
rm -rf "$store/certs/My" "$store/certs/MY" "$store/certs/Trust" "$store/new-certs" "$store/keypairs"
rm -rf "$dir"; mkdir -p "$dir/db"; cd "$dir"
touch db/index.txt
cat > ca.cnf <<'CNF'
[ca]
default_ca = test
[test]
dir = .
database = db/index.txt
new_certs_dir = db
serial = db/serial
default_md = sha256
policy = any
unique_subject = no
copy_extensions = none
[any]
countryName = optional
stateOrProvinceName = optional
localityName = optional
organizationName = optional
commonName = supplied
UID = optional
serialNumber = optional
[user]
basicConstraints = CA:false
keyUsage = digitalSignature, nonRepudiation
[req]
distinguished_name = dn
[dn]
[v3_ca]
basicConstraints = critical, CA:true
keyUsage = keyCertSign, cRLSign
subjectKeyIdentifier = hash
CNF
openssl req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.crt -days 3650 -subj "/C=VN/O=Test CA/CN=Test CA" -config ca.cnf -extensions v3_ca 2> /dev/null
full() { # Mono pads a key's private parts to full length and then drops keys where that padding is not DER
  openssl rsa -in "$1" -noout -text 2> /dev/null | awk '/^[a-z0-9]+:$/ { n = $1 } /^ / { gsub(/[ :]/, ""); h[n] = h[n] $0 }
    END { for (n in h) { sub(/^00/, "", h[n]); if (n != "modulus:" && length(h[n]) != (n == "privateExponent:" ? 512 : 256)) exit 1 } }'
}
issue() { # name mst start end
  printf '4%s1\n' "$(openssl rand -hex 7 | tr a-f A-F)" > db/serial
  tr -d '\n' < db/serial > "$1.serial"
  until openssl genrsa -out "$1.key" 2048 2> /dev/null && full "$1.key"; do :; done
  openssl req -new -key "$1.key" -out "$1.csr" -config ca.cnf \
    -subj "/C=VN/ST=Ha Noi/L=Ha Noi/O=Cong ty $1/CN=Nguyen Van $1/serialNumber=CMND:$2/UID=MST:$2" 2> /dev/null
  openssl ca -batch -config ca.cnf -cert ca.crt -keyfile ca.key -in "$1.csr" -out "$1.crt" -notext \
    -startdate "$3" -enddate "$4" -extensions user 2> /dev/null
  openssl x509 -in "$1.crt" -outform DER -out "$1.cer"
  openssl pkcs12 -export -in "$1.crt" -inkey "$1.key" -out "$1.pfx" -passout pass:1234 \
    -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1
  certmgr -add -c My "$1.cer" > /dev/null
  certmgr -importKey -c -p 1234 My "$1.pfx" > /dev/null
}
issue valid 0101234567 "$(date -u -d '-1 day' +%Y%m%d%H%M%SZ)" "$(date -u -d '+2 years' +%Y%m%d%H%M%SZ)"
issue expired 0101234567 20200101000000Z 20210101000000Z
issue other 0309999999 "$(date -u -d '-1 day' +%Y%m%d%H%M%SZ)" "$(date -u -d '+2 years' +%Y%m%d%H%M%SZ)"
cert-sync --quiet --user ca.crt
# Windows store names ignore case; Mono opens the unnamed store (new X509Store(location)) as "MY".
rm -rf "$store/certs/MY"
ln -s My "$store/certs/MY"
touch installed
