#!/bin/bash
# Prepares this machine for both programs, their stand-ins and the tests. Run as root; safe to run again.
set -e
cd "$(dirname "$0")/.."
if ! command -v mono >/dev/null || ! command -v xvfb-run >/dev/null; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y mono-devel xvfb
fi

# The Game stand-in, under each file name the two programs start.
dotnet build stubs/Game -o stubs/Game/bin/out
place() {
  mkdir -p "$1"
  cp stubs/Game/bin/out/Game "$1/$2"
  cp stubs/Game/bin/out/Game.dll stubs/Game/bin/out/Game.runtimeconfig.json "$1/"
}
kit=/Users/Gracz/Documents/Codex/2026-10-25/referenced-chatgpt-conversation-this-is-an/outputs/PokemonOnline-zestaw
place /Users/Gracz/Desktop/PokePolandia PokePolandia.exe
place "$kit/01-serwer-PokePolandia-SQLite" PokePolandia-Server.exe
place "$kit/02-klient" PokePolandia-Legacy_OpenGL.exe
place 001_part/bin/Debug/net48 EvviRex.exe
# The starter's Windows paths, as Mono reads them from its own folder.
start=002_part/bin/Debug/net48
mkdir -p "$start"
ln -sfn / "$start/C:"
ln -sfn /Users/Gracz/Desktop/PokePolandia "$start/C:\\Users\\Gracz\\Desktop\\PokePolandia"

# The update server's address and certificate, trusted by Mono and installed for HttpListener on port 443.
grep -q ' game\.example$' /etc/hosts || echo '127.0.0.1 game.example' >> /etc/hosts
certs=~/.config/.mono/httplistener
if [ ! -f "$certs/443.pvk" ]; then
  mkdir -p "$certs"
  openssl req -x509 -newkey rsa:2048 -nodes -keyout "$certs/key.pem" -out "$certs/cert.pem" -days 3650 \
    -subj /CN=game.example -addext subjectAltName=DNS:game.example
  cert-sync --user "$certs/cert.pem"
  openssl x509 -in "$certs/cert.pem" -outform DER -out "$certs/443.cer"
  openssl rsa -in "$certs/key.pem" -outform PVK -pvk-none -out "$certs/443.pvk"
fi
