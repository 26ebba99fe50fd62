#!/bin/sh
# Stand-in for the ValtaRio desktop app, the host that the tray resident (EvdeLor) starts with
# --background-check, --download-check, --scheduled-scan, --background-maintenance or --from-tray.
# It appends its arguments to app-stand-in.log in VALTARIO_RESIDENT_DATA and exits 0. For
# --download-check it moves each queued download and website request to its results folder as
# "unscanned", so the queues drain and PriteLor's status requests read a result.
data=$VALTARIO_RESIDENT_DATA
echo "$*" >> "$data/app-stand-in.log"
case " $* " in
*" --download-check "*)
    for part in downloads web-checks; do
        mkdir -p "$data/$part/results"
        for request in "$data/$part/incoming"/*.json; do
            [ -f "$request" ] || continue
            result="$data/$part/results/$(basename "$request")"
            printf '{"status":"unscanned","message":"No scan engine runs here; this %s was not checked."}' \
                "$([ $part = downloads ] && echo download || echo website)" > "$result.tmp"
            mv "$result.tmp" "$result" && rm -f "$request"
        done
    done ;;
esac
exit 0
