#!/usr/bin/env bash
# Stand-in for NiceLabel's installer: registers stubs/NiceLabel.SDK as an installed NiceLabel
# ("NiceLabel 10", or the name given, such as "NiceLabel 2019") in Mono's file registry:
# the machine store in $MONO_REGISTRY_PATH, else Mono's own.
set -e
name=$(echo "${1:-NiceLabel 10}" | tr '[:upper:]' '[:lower:]')
key="${MONO_REGISTRY_PATH:-/etc/mono/registry}/LocalMachine/software/wow6432node/microsoft/windows/currentversion/uninstall/$name"
mkdir -p "$key"
echo "<values><value name=\"InstallLocation\" type=\"string\">$(cd "$(dirname "$0")" && pwd)/NiceLabel.SDK</value></values>" > "$key/values.xml"
