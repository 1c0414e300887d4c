#!/bin/bash
# Builds every project that the tests reference, then runs the xunit tests under Mono.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/DalnoLia.Tests/DalnoLia.Tests.csproj -c Release -nologo -v q
# The portable updater, whose built resources a test reads.
dotnet build RRCPortableUpdater/RRCPortableUpdater.csproj -c Release -nologo -v q
# Mono has no WPF: the tests run beside stand-ins of two of its assemblies (tests/WpfStandIn).
for wpf in PresentationFramework PresentationCore; do
  dotnet build tests/WpfStandIn/$wpf/$wpf.csproj -c Release -nologo -v q
  cp "${ArtifactsRoot:-artifacts/}bin/$wpf/Release/net48/$wpf.dll" "${ArtifactsRoot:-artifacts/}bin/DalnoLia.Tests/Release/net48/"
done
# The watcher's driver and advapi32 stand-ins, built beside RRCsrv (stubs/RRCHelper).
cp "${ArtifactsRoot:-artifacts/}"bin/RRCsrv/Release/net48/lib*.so "${ArtifactsRoot:-artifacts/}bin/DalnoLia.Tests/Release/net48/"
runner=$(find "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console" -path '*tools/net48/xunit.console.exe' | head -n 1)
cd "${ArtifactsRoot:-artifacts/}bin/DalnoLia.Tests/Release/net48"
mono "$runner" DalnoLia.Tests.dll -noshadow -parallel none
