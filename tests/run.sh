#!/usr/bin/env bash
# The test command: builds the app, starts a test SSH host on 127.0.0.1, runs the tests, and
# stops the host again, whatever their result.
set -euo pipefail
cd "$(dirname "$0")/.."
root=$PWD

# The services keep their database, settings and log under LocalApplicationData/WelraLin, which
# is XDG_DATA_HOME here: a new folder for every run.
work=$(mktemp -d)
chmod 755 "$work"
export XDG_DATA_HOME="$work/data"
# stubs/powershell.exe stands in for Windows PowerShell and the Windows host it reaches.
export PATH="$root/stubs:$PATH"

dotnet build src/WelraLin.csproj

# The Linux test host: an sshd of its own with password login for one test account.
if [ ! -x /usr/sbin/sshd ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y openssh-server
fi
user=welralintest
password="Pw-$RANDOM$RANDOM"
id "$user" > /dev/null 2>&1 || useradd -m -s /bin/bash "$user"
echo "$user:$password" | chpasswd
port=$((20000 + RANDOM % 20000))
while (exec 3<> "/dev/tcp/127.0.0.1/$port") 2> /dev/null; do port=$((port + 1)); done
# systemctl's stand-in is copied where the test account can reach it.
mkdir -p "$work/bin" /run/sshd
cp stubs/systemctl "$work/bin/"
ssh-keygen -q -t ed25519 -N '' -f "$work/host_key"
cat > "$work/sshd_config" <<CONFIG
Port $port
ListenAddress 127.0.0.1
HostKey $work/host_key
PidFile $work/sshd.pid
PasswordAuthentication yes
KbdInteractiveAuthentication no
UsePAM no
AllowUsers $user
SetEnv PATH=$work/bin:/usr/local/bin:/usr/bin:/bin
CONFIG
/usr/sbin/sshd -f "$work/sshd_config"
trap 'kill "$(cat "$work/sshd.pid")" 2> /dev/null; rm -rf "$work"' EXIT

export WELRALIN_TEST_SSH_HOST=127.0.0.1 WELRALIN_TEST_SSH_PORT=$port
export WELRALIN_TEST_SSH_USER=$user WELRALIN_TEST_SSH_PASSWORD=$password
dotnet test tests/WelraLin.Tests.csproj
