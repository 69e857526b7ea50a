#!/usr/bin/env bash
# ./run.sh test   builds everything and runs all tests (under Xvfb)
set -euo pipefail
cd "$(dirname "$0")"

case "${1:-}" in
  test)
    dotnet build MelreTo.sln
    xvfb-run -a dotnet test MelreTo.sln --no-build
    ;;
  *)
    echo "usage: $0 test" >&2
    exit 2
    ;;
esac
