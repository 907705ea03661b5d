#!/usr/bin/env bash
set -e
cd "$(dirname "${BASH_SOURCE[0]}")"
command -v mono fastcgi-mono-server4 nginx > /dev/null || { apt-get update && apt-get install -y mono-devel mono-fastcgi-server4 nginx; }
npm ci
dotnet build src
mkdir -p .run
export AZURE_SERVICE_CONFIGURATION=$PWD/src/ServiceConfiguration.cscfg AZURE_DEPLOYMENT_ID=$(tr -d - < /proc/sys/kernel/random/uuid)
npx azurite-blob --disableTelemetry --location .run/azurite &> .run/azurite.log &
until (: < /dev/tcp/127.0.0.1/10000) 2> /dev/null; do sleep 1; done
mono src/bin/WindowsAzure.exe src/bin/NinjaWebSite.dll &> .run/role.log &
MONO_TRACE_LISTENER=Console.Out fastcgi-mono-server4 /applications=/:src /socket=tcp:127.0.0.1:9000 &> .run/site.log &
nginx -p "$PWD/" -c nginx.conf &> .run/nginx.log
echo http://127.0.0.1:8080/Default.aspx
