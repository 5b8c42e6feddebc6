#!/bin/bash
# Stand-in for the VDA's /var/xdl/mcs/ad_join.sh, for the two calls 014 WebsocketKey makes:
#   --update-key       packs the machine's public key files (KEYDIR/*.pub, *.pem) into KEYDIR/publickey.zip
#                      (tar.gz content; the name is the one the key consumers look for)
#   --backup-keydata   copies the key data written by the last rotation (KEYDATATMP_FILE) to KEYDATA_FILE
# KEYDIR defaults to /var/xdl/mcs/keys. Exit 0 on success, 1 when there is nothing to do or it fails.
set -u
KEYDIR="${KEYDIR:-/var/xdl/mcs/keys}"
KEYDATA_FILE="${KEYDATA_FILE:-$KEYDIR/keydata}"
KEYDATATMP_FILE="${KEYDATATMP_FILE:-$KEYDIR/keydata.tmp}"
case "${1:-}" in
    --update-key)
        cd "$KEYDIR" 2>/dev/null || exit 1
        keys=$(ls -1 *.pub *.pem 2>/dev/null) || exit 1
        [ -n "$keys" ] || exit 1
        tar -czf publickey.zip.tmp $keys && mv publickey.zip.tmp publickey.zip
        ;;
    --backup-keydata)
        [ -s "$KEYDATATMP_FILE" ] || exit 1
        cp -p "$KEYDATATMP_FILE" "$KEYDATA_FILE.tmp" && mv "$KEYDATA_FILE.tmp" "$KEYDATA_FILE" && chmod 600 "$KEYDATA_FILE"
        ;;
    *)
        echo "usage: $0 --update-key|--backup-keydata" >&2; exit 1 ;;
esac
