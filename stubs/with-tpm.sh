#!/usr/bin/env bash
# Stand-in for a Windows machine's TPM, for Linux only: builds the tbs.dll stand-in (tbs.c) as
# libtbs.dll.so, starts Debian's swtpm (a TPM 2.0 emulator) on a fresh state folder, provisions
# it as a provisioned Windows machine has it (RSA EK persisted at 0x81010001, ECC P-256
# ECDSA/SHA-256 restricted AK persisted at 0x81010002), then runs the command it is given with
# TBS_SWTPM_SOCKET and LD_LIBRARY_PATH pointing at them, and stops swtpm when that command ends.
# Usage: stubs/with-tpm.sh COMMAND [ARGUMENT...]
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
work=$(mktemp -d)
pid=
trap '[ -z "$pid" ] || kill "$pid" 2>/dev/null; rm -rf "$work"' EXIT
gcc -shared -fPIC -O2 -o "$work/libtbs.dll.so" "$here/tbs.c"
mkdir "$work/state"
socket=$work/swtpm.sock
swtpm socket --tpm2 --tpmstate dir="$work/state" --server type=unixio,path="$socket" \
    --ctrl type=unixio,path="$socket.ctrl" --flags not-need-init,startup-clear > "$work/swtpm.log" 2>&1 &
pid=$!
for _ in $(seq 100); do [ -S "$socket" ] && [ -S "$socket.ctrl" ] && break; sleep 0.1; done
export TPM2TOOLS_TCTI="swtpm:path=$socket"
{
    # Without a full self-test the first ECC quote answers TPM_RC_RETRY.
    tpm2_selftest --fulltest
    tpm2_createek -c 0x81010001 -G rsa
    tpm2_createak -C 0x81010001 -c "$work/ak.ctx" -G ecc -g sha256 -s ecdsa
    tpm2_evictcontrol -C o -c "$work/ak.ctx" 0x81010002
    # The persisted AK's first quote answers TPM_RC_RETRY here; the tools retry it, so the AK
    # is in use, as on a running machine, before the command starts.
    tpm2_quote -c 0x81010002 -l sha256:0 -q 00112233445566778899aabbccddeeff -m /dev/null -s /dev/null
    # tpm2_createak leaves transient objects loaded, which would fill the TPM's object memory.
    tpm2_flushcontext -t
} > /dev/null
export TBS_SWTPM_SOCKET=$socket
export LD_LIBRARY_PATH=$work${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}
"$@"
