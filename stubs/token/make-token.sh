#!/usr/bin/env bash
# Stand-in for the USB token: SoftHSM2 with one fresh token (label TOKEN, user PIN 1234, SO PIN 0000)
# in the folder $1 (default /tmp/security-token). Point the code at it with
#   SOFTHSM2_CONF=$1/softhsm2.conf SIGNITURE_eToken_64bit=/usr/lib/softhsm/libsofthsm2.so
set -e
dir=${1:-/tmp/security-token}
rm -rf "$dir"
mkdir -p "$dir/tokens"
printf 'directories.tokendir = %s/tokens\nobjectstore.backend = file\n' "$dir" > "$dir/softhsm2.conf"
SOFTHSM2_CONF="$dir/softhsm2.conf" softhsm2-util --init-token --free --label TOKEN --pin 1234 --so-pin 0000 > /dev/null
