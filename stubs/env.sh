# Sets up the stand-ins on this machine and exports what the programs and the tests need.
# Use from the repository root: source stubs/env.sh
stubs_dir=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
export SECURITY_STATE=${SECURITY_STATE:-/tmp/security}
# The USB token: a SoftHSM2 token, and the eToken 64-bit driver setting pointed at SoftHSM2's module.
export SOFTHSM2_CONF=$SECURITY_STATE/token/softhsm2.conf
export SIGNITURE_eToken_64bit=/usr/lib/softhsm/libsofthsm2.so
[ -f "$SOFTHSM2_CONF" ] || bash "$stubs_dir/token/make-token.sh" "$SECURITY_STATE/token"
# The certificate store: test CA and user certificates with their keys.
bash "$stubs_dir/certs/install-certs.sh" "$SECURITY_STATE/certs"
# Backslash paths in the code (StartupPath + @"\" + name) work under Mono with this.
export MONO_IOMAP=all
# A display for WinForms.
if [ -z "$DISPLAY" ]; then
  pgrep -f "Xvfb :99" > /dev/null || (Xvfb :99 -screen 0 1280x1024x24 > /dev/null 2>&1 &)
  export DISPLAY=:99
  sleep 1
fi
