#!/usr/bin/env bash
# NorveRo's one command here: ./run.sh setup | test | example
#   setup    installs the 32-bit x86 Mono runtime and builds the stand-ins of stubs/ (into .runtime/)
#   test     setup, build, then the xunit tests in that Mono
#   example  setup, build, then the example window
# Everything runs in Debian's i386 Mono, under Xvfb when no DISPLAY is set.
set -euo pipefail
cd "$(dirname "$0")"
rt=$PWD/.runtime

setup() {
  local packages="mono-runtime libmono-system-drawing4.0-cil libmono-system-windows-forms4.0-cil libmono-system-xml-linq4.0-cil mono-devel xvfb xauth gcc-i686-linux-gnu libc6-dev-i386-cross
    libc6:i386 libcairo2:i386 libexif12:i386 libfontconfig1:i386 libgif7:i386 libglib2.0-0:i386 libharfbuzz0b:i386
    libjpeg62-turbo:i386 libpango-1.0-0:i386 libpangocairo-1.0-0:i386 libpng16-16:i386 libtiff6:i386 libx11-6:i386
    libgssapi-krb5-2:i386 zlib1g:i386"
  if ! dpkg -s $packages >/dev/null 2>&1; then
    dpkg --add-architecture i386
    apt-get update -q
    DEBIAN_FRONTEND=noninteractive apt-get install -y -q --no-install-recommends $packages
  fi
  # apt can't install the i386 Mono and libgdiplus beside the amd64 Mono: they are unpacked here.
  if [ ! -x "$rt/usr/bin/mono-sgen" ] || [ ! -e "$rt/usr/lib/libgdiplus.so.0" ]; then
    local debs
    debs=$(mktemp -d)
    (cd "$debs" && apt-get download -q -o APT::Sandbox::User=root mono-runtime-sgen:i386 mono-runtime-common:i386 libgdiplus:i386)
    for deb in "$debs"/*.deb; do dpkg-deb -x "$deb" "$rt"; done
    rm -rf "$debs"
  fi
  sed "s#\$mono_libdir#$rt/usr/lib#g" "$rt/etc/mono/config" > "$rt/mono-config"
  i686-linux-gnu-gcc -shared -fPIC -O2 -Wall -o "$rt/usr/lib/libnorvero_stubs.so" stubs/winapi.c stubs/delegate_call.c \
    "$rt/usr/lib/libgdiplus.so.0" /usr/lib/i386-linux-gnu/libX11.so.6
}

mono32() {
  export LD_LIBRARY_PATH=$rt/usr/lib${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}
  if [ -n "${DISPLAY:-}" ]; then
    "$rt/usr/bin/mono-sgen" --config "$rt/mono-config" "$@"
  else
    xvfb-run -a "$rt/usr/bin/mono-sgen" --config "$rt/mono-config" "$@"
  fi
}

case "${1:-}" in
  setup)
    setup ;;
  test)
    setup
    dotnet build tests/NorveRo.Tests -o tests/NorveRo.Tests/out -nologo -v q
    packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
    mono32 "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/NorveRo.Tests/out/NorveRo.Tests.dll -parallel none ;;
  example)
    setup
    dotnet build example -o example/out -nologo -v q
    mono32 example/out/NorveRo.Example.exe ;;
  *)
    echo "usage: ./run.sh setup | test | example" >&2
    exit 2 ;;
esac
