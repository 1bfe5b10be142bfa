#!/usr/bin/env bash
# Builds, then starts the Deploy Master stand-in and the agent as a service under mono-service, both
# working in run/ (made on first use, with empty admin databases from the shipped schemas).
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
export MONO_IOMAP=all PATH="$root/stubs/bin:$PATH"
dotnet build "$root/SELDANOR.Deploy.Calralia.slnx" -nologo -v q > /dev/null
mkdir -p "$root/run/master/files"
cd "$root/run"
# mono-service makes the working folder the application base, where the agent looks for Scripts/.
ln -sfn "$root/SELDANOR.Deploy.Calralia/bin/Debug/Scripts" Scripts
[ -f Admin.sqlite ] || sqlite3 Admin.sqlite < "$root/SELDANOR.Deploy.Calralia.DL/Model/AdminEntities.sql"
[ -f Admin.deploy.sqlite ] || sqlite3 Admin.deploy.sqlite < "$root/SELDANOR.Deploy.Calralia.DacPac.DL/Model/DeployEntities.sql"
nohup mono "$root/stubs/DeployMaster/bin/Debug/DeployMaster.exe" serve master/files master/calls.log > master/master.out 2>&1 &
echo $! > master/master.pid
sleep 3
mono-service -d:"$root/run" -l:"$root/run/agent.lock" "$root/SELDANOR.Deploy.Calralia/bin/Debug/SELDANOR.Deploy.Calralia.exe"
echo "master pid $(cat master/master.pid), agent lock run/agent.lock; log run/logs/agent.log"
