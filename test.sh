#!/usr/bin/env bash
# Builds the program, the stand-in clinic server and the tests, then runs the tests against the
# stand-in on 127.0.0.1 with a fresh PostgreSQL database (installed with apt-get when missing).
set -euo pipefail
cd "$(dirname "$0")"
PORT="${CLINIC_PORT:-5080}"
DB="${CLINIC_TEST_DB:-clinic_test}"

if ! ls /usr/lib/postgresql/*/bin/postgres >/dev/null 2>&1; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
fi
ver=$(ls /usr/lib/postgresql | sort -n | tail -1)
pg_lsclusters -h | grep -q "^$ver main" || pg_createcluster "$ver" main >/dev/null
pg_ctlcluster "$ver" main start 2>/dev/null || true   # already running is fine
pg() { su postgres -c "$1"; }
for _ in $(seq 30); do pg "psql -qAtc 'SELECT 1'" >/dev/null 2>&1 && break; sleep 1; done
pg "psql -qc \"ALTER USER postgres PASSWORD 'postgres'\""
pg "dropdb --if-exists $DB" && pg "createdb $DB"

dotnet build src -nologo -v q
dotnet build stubs/ClinicServer -nologo -v q

mkdir -p .testdata
export CLINIC_DB="Host=127.0.0.1;Username=postgres;Password=postgres;Database=$DB"
export CLINIC_UPDATES="$PWD/.testdata/updates"   # the stand-in's published update packages
dotnet stubs/ClinicServer/bin/Debug/net10.0/ClinicServer.dll --urls "http://127.0.0.1:$PORT" > .testdata/server.log 2>&1 &
SERVER=$!
trap 'kill $SERVER 2>/dev/null || true' EXIT
for _ in $(seq 60); do (exec 3<>"/dev/tcp/127.0.0.1/$PORT") 2>/dev/null && break; sleep 1; done
# an update published on channel doc-test as the README says: the package in CLINIC_UPDATES, its row with the SHA-256
rm -rf "$CLINIC_UPDATES" && mkdir -p "$CLINIC_UPDATES" && echo "brariNia 99.0.0" > "$CLINIC_UPDATES/notes.txt"
(cd "$CLINIC_UPDATES" && zip -q brariNia-99.0.0.zip notes.txt)
pg "psql -qd $DB -c \"INSERT INTO app_versions (channel, version, url, sha256) VALUES ('doc-test', '99.0.0', '/app/files/brariNia-99.0.0.zip', '$(sha256sum "$CLINIC_UPDATES/brariNia-99.0.0.zip" | cut -c1-64)')\""

export VALMEREX_SERVER="http://127.0.0.1:$PORT"
export XDG_DATA_HOME="$PWD/.testdata/home"   # the client's %LOCALAPPDATA%: session and device files
rm -rf "$XDG_DATA_HOME" && mkdir -p "$XDG_DATA_HOME"
dotnet test tests/brariNia.Tests -nologo
