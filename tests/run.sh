#!/usr/bin/env bash
# Runs each test class in a test host of its own: under Mono, a WinForms start that follows an
# install from the menu in the same process can fail inside Mono's X11 driver (XplatUIX11.SetMenu).
set -e
cd "$(dirname "$0")/.."
dotnet build tests/EvnoVan.Tests/EvnoVan.Tests.csproj
for class in RuleTests AppTests UpdateTests BranchTests; do
  dotnet test tests/EvnoVan.Tests/EvnoVan.Tests.csproj --no-build --filter "FullyQualifiedName~EvnoVan.Tests.$class."
done
