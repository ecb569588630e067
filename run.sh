#!/usr/bin/env bash
# bash run.sh test                               installs what is missing, builds, runs all the tests
# bash run.sh server PORT SETTING [SETTING ...]  the stand-in AutoOCR server on 127.0.0.1:PORT
# bash run.sh example IN.pdf OUTFOLDER [http://127.0.0.1:PORT/]
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
if ! command -v mono >/dev/null || [ ! -f /usr/share/fonts/truetype/liberation/LiberationSans-Regular.ttf ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y mono-devel fonts-liberation
fi
build() { dotnet build "$here/$1" --nologo -v q; }
fonts() { build stubs/FontRegistry && mono "$here/stubs/FontRegistry/bin/Debug/net48/FontRegistry.exe"; }
cmd=${1:-test}
shift || true
case $cmd in
  test) build tests/PDFMergeHelper.Tests && fonts && MONO_IOMAP=all dotnet test "$here/tests/PDFMergeHelper.Tests" --no-build ;;
  server) build stubs/AutoOCRServer && exec mono "$here/stubs/AutoOCRServer/bin/Debug/net48/AutoOCRServer.exe" "$@" ;;
  example) build example && fonts && MONO_IOMAP=all mono "$here/example/bin/Debug/net48/PDFMergeExample.exe" "$@" ;;
  *) echo "usage: bash run.sh test | server PORT SETTING... | example IN.pdf OUTFOLDER [ADDRESS]" >&2; exit 2 ;;
esac
