#!/bin/sh
# Stand-in for Windows' format.com, which this machine lacks. The card in drive X: is the
# disk image file named \\.\X: in the current folder. Takes what FormatAsFat passes,
# "X: /FS:FAT /V:label /A:16K /X", formats the image with mkfs.fat and exits with its code.
image='\\.\'"$1"
shift
opts=""
for arg in "$@"; do
    case "$arg" in
        /FS:FAT) opts="$opts -F 16" ;;
        /V:*) opts="$opts -n ${arg#/V:}" ;;
        # The cluster size comes in kilobytes; mkfs.fat takes 512-byte blocks per cluster.
        /A:*K) kb=${arg#/A:}; opts="$opts -S 512 -s $(( ${kb%K} * 2 ))" ;;
        # /X dismounts the volume first; an image has nothing to dismount.
    esac
done
exec /sbin/mkfs.fat $opts "$image"
