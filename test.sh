#!/bin/sh
# Baut alles und führt die Tests in einem privaten Netz-Namensraum aus: enet0 hat 169.254.77.1/16,
# jede 169.254.77.x ist lokal. Kein Test sendet etwas ins echte Netz der Maschine.
set -e
cd "$(dirname "$0")"
dotnet build
unshare -rnm sh -ec 'mount -t sysfs none /sys; ip link set lo up
ip link add enet0 type veth peer name car0; ip link set enet0 up; ip link set car0 up
ip addr add 169.254.77.1/16 dev enet0; ip route add local 169.254.77.0/24 dev lo
dotnet test --no-build'
