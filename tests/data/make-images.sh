#!/usr/bin/env bash
# Makes the disk images of the NetFSTools tests (committed gzip-compressed, so CI needs none of
# these tools). Needs root for the ntfs-3g mount, and Debian's dosfstools, mtools, fdisk, ntfs-3g
# and attr.
#   disk.img      MBR: FAT12 primary at 2048 (4096 sectors), extended at 8192 holding a logical
#                 partition at 10240 (4096 sectors); "%PDF-1.4" signature at sector 12000 (in the last read buffer of a scan)
#   logical.img   MBR: type-5 extended partition at 64 holding logical partitions at 128, 512, 1024
#   fat12.img, fat16.img, fat32.img   plain FAT volumes, each holding HELLO.TXT (FAT12: one-sector FATs)
#   ntfs.img      8 MiB NTFS volume (1 KiB clusters): docs/small.txt (resident, with stream "meta"),
#                 docs/sub/big.bin (non-resident), docs/report.pdf (non-resident, "%PDF-" signature),
#                 docs/many.txt (14 named streams "s1".."s14", so an attribute list and an extension record),
#                 packed/text.txt (compressed), gone.bin (deleted); big.bin and gone.bin are kept here
#   ntfs-disk.img ntfs.img behind an MBR at sector 63
set -euo pipefail
cd "$(dirname "$0")"
work=$(mktemp -d)
trap 'mountpoint -q "$work/mnt" && umount "$work/mnt"; rm -rf "$work"' EXIT

# partitioned disk
truncate -s 8M "$work/disk.img"
printf 'start=2048,size=4096,type=1\nstart=8192,size=6144,type=5\nstart=10240,size=4096,type=6\n' | sfdisk -q "$work/disk.img"
mkfs.fat -F 12 -n PRIMARY --offset 2048 "$work/disk.img" 2048 >/dev/null
printf '%%PDF-1.4 test document' | dd of="$work/disk.img" bs=512 seek=12000 conv=notrunc status=none

# logical partitions, as sfdisk writes them
truncate -s 1M "$work/logical.img"
printf 'start=64,size=1984,type=5\nstart=128,size=256,type=83\nstart=512,size=256,type=83\nstart=1024,size=256,type=83\n' | sfdisk -q "$work/logical.img"

# FAT volumes
printf 'hello fat\n' > "$work/hello.txt"
for t in 12:160K 16:8M 32:40M; do
  bits=${t%%:*}; size=${t##*:}
  truncate -s "$size" "$work/fat$bits.img"
  mkfs.fat -F "$bits" -s 1 -n "FAT$bits" "$work/fat$bits.img" >/dev/null
  mcopy -i "$work/fat$bits.img" "$work/hello.txt" ::HELLO.TXT
done

# NTFS volume
truncate -s 8M "$work/ntfs.img"
mkntfs -F -q -Q -c 1024 -L TESTVOL "$work/ntfs.img" >/dev/null 2>&1
mkdir "$work/mnt"
ntfs-3g -o compression,streams_interface=windows "$work/ntfs.img" "$work/mnt"
mkdir -p "$work/mnt/docs/sub" "$work/mnt/packed"
printf 'a small resident file\n' > "$work/mnt/docs/small.txt"
printf 'named stream data\n' > "$work/mnt/docs/small.txt:meta"
head -c 20000 /dev/urandom > "$work/big.bin"
cp "$work/big.bin" "$work/mnt/docs/sub/big.bin"
{ printf '%%PDF-1.4\n'; head -c 3000 /dev/urandom; } > "$work/mnt/docs/report.pdf"
printf 'many streams\n' > "$work/mnt/docs/many.txt"
for i in $(seq 1 14); do printf 'stream %d holds a line of about sixty bytes of plain text\n' "$i" > "$work/mnt/docs/many.txt:s$i"; done
setfattr -n system.ntfs_attrib_be -v 0x00000800 "$work/mnt/packed"
for i in $(seq 1 3000); do echo "line $i of a compressible text"; done > "$work/mnt/packed/text.txt"
head -c 6000 /dev/urandom > "$work/gone.bin"
cp "$work/gone.bin" "$work/mnt/gone.bin"
sync
rm "$work/mnt/gone.bin"
umount "$work/mnt"

# NTFS behind a partition table at sector 63
dd if=/dev/zero of="$work/ntfs-disk.img" bs=512 count=63 status=none
cat "$work/ntfs.img" >> "$work/ntfs-disk.img"
printf 'start=63,type=7\n' | sfdisk -q "$work/ntfs-disk.img"

for f in disk logical fat12 fat16 fat32 ntfs ntfs-disk; do gzip -9 -n -c "$work/$f.img" > "$f.img.gz"; done
cp "$work/big.bin" "$work/gone.bin" .
