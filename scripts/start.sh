#!/usr/bin/env bash
# Starts the program as README describes: PostgreSQL with the database distribucion (schema and stubs' data on
# first start), the SMTP stand-in on 127.0.0.1:25 (each mail printed to logs/smtp.log) and the app in
# Development on http://127.0.0.1:5000. The user is AppSettings__DEBUG_USER (initials from stubs/personal.sql).
set -e
cd "$(dirname "$0")/.."
bash scripts/db.sh distribucion
mkdir -p logs
if ! (exec 3<>/dev/tcp/127.0.0.1/25) 2>/dev/null; then
  nohup python3 -u -W ignore -m smtpd -n -c DebuggingServer 127.0.0.1:25 >> logs/smtp.log 2>&1 &
fi
export ASPNETCORE_ENVIRONMENT=Development
exec dotnet run --project src/DistribucionUtilidades --urls http://127.0.0.1:5000
