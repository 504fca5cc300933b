#!/usr/bin/env bash
# Runs inside Ubuntu 24.04 on WSL for PrepareMOJO:
#   check                                   exit 0 when every build tool is present
#   install                                 (as root) install the build tools when one is missing
#   build IMAGE OUTPUT SOURCES SHA256 RUNID  build the private .mojo file from the user's disc image
# Windows paths are converted with wslpath -u. A build writes RUNID.pid in the cache folder and
# stops before its next step once RUNID.cancel is there; both files are removed when it ends.
set -eu
tools="make xorriso bchunk zip unzip"
check() { for tool in $tools; do command -v "$tool" > /dev/null || return 1; done; }
case "${1:-}" in
check) check ;;
install)
  if check; then echo "The build tools are installed."; exit 0; fi
  echo "Installing the build tools: $tools"
  export DEBIAN_FRONTEND=noninteractive
  apt-get update
  apt-get install -y $tools ;;
build)
  [ $# -eq 6 ] || { echo "Usage: prepare.sh build IMAGE OUTPUT SOURCES SHA256 RUNID" >&2; exit 2; }
  image=$(wslpath -u "$2") output=$(wslpath -u "$3") sources=$(wslpath -u "$4") sha=$5 run=$6
  cache=${XDG_CACHE_HOME:-$HOME/.cache}/mojo-web-preparer
  mkdir -p "$cache"
  echo $$ > "$cache/$run.pid"
  trap 'rm -f "$cache/$run.pid" "$cache/$run.cancel"' EXIT
  step() { if [ -e "$cache/$run.cancel" ]; then echo "Stopped."; exit 130; fi; echo "== $1"; }
  step "Checking the build sources"
  [ "$(sha256sum < "$sources" | cut -d ' ' -f 1)" = "$sha" ] || { echo "The build sources are damaged. Download and extract a fresh copy." >&2; exit 1; }
  # Another disc, or the same path changed, or other sources get a work folder of their own.
  work=$cache/$(printf '%s\n' "$sha" "$image" "$(stat -c '%s %Y' "$image")" | sha256sum | cut -c 1-32)
  step "Unpacking the build sources into $work"
  mkdir -p "$work"
  unzip -oq "$sources" -d "$work"
  step "Building from $image"
  IMAGE=$image make -C "$work"
  step "Saving $output"
  mkdir -p "$(dirname "$output")"
  cp "$work/MOJO-runtime.mojo" "$output.part"
  mv "$output.part" "$output"
  echo "Done." ;;
*) echo "Usage: prepare.sh check | install | build IMAGE OUTPUT SOURCES SHA256 RUNID" >&2; exit 2 ;;
esac
