#!/usr/bin/env bash
# Installs what is missing (as root), then builds the program, the stand-ins and the tests.
set -e
cd "$(dirname "$0")"
for tool in mono xvfb-run xauth gcc; do
	if ! command -v $tool > /dev/null; then
		apt-get update
		DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete xvfb xauth gcc
		break
	fi
done
dotnet build tests/CommunicationApp.Tests.csproj
gcc -shared -fPIC -O2 -Wall -o stubs/modemlines.so stubs/modemlines.c -ldl
