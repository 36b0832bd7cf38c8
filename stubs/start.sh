#!/usr/bin/env bash
# Builds EvnoVan and the updater service stand-in, packs the sample app's cabinet, then starts the
# service on the sample server folder (polling every 60 s) and EvnoVan, as the device runs them.
set -e
cd "$(dirname "$0")/.."
dotnet build src/EvnoVan.csproj
dotnet build stubs/LMIService/LMIService.csproj
(cd stubs/server/SampleApp && gcab -c ../localhost/SampleApp.cab "Program Files/Sample App/readme.txt")
export MONO_IOMAP=all PATH="$PWD/stubs:$PATH"
mkdir -p "/My Documents"   # the device's documents folder, where EvnoVan writes bootstrap.nts
mono stubs/LMIService/bin/Debug/net48/LMIService.exe stubs/server 60 &
trap 'kill $!' EXIT
sleep 2
mono src/bin/Debug/net48/EvnoVan.exe
