#!/usr/bin/env bash
# Builds and runs the tests: starts PostgreSQL (each test run creates and drops its own database).
set -e
cd "$(dirname "$0")/.."
bash scripts/db.sh
dotnet test tests/DistribucionUtilidades.Tests
