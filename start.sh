#!/usr/bin/env bash
# start.sh <program> [args...] - builds and starts one program of the back end on this machine.
# Programs: web (the four web apps on 127.0.0.1), AppendToPath, lanvaTro2UpdateKeys.
set -e
ROOT=$(cd "$(dirname "$0")" && pwd)
RUN="$ROOT/.run"
mkdir -p "$RUN"

# Debian packages the programs need.
need() {
    local missing=()
    for p in "$@"; do dpkg -s "$p" >/dev/null 2>&1 || missing+=("$p"); done
    if [ ${#missing[@]} -gt 0 ]; then
        apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
    fi
}

# Mono's registry (HKLM as XML files) and event log live under .run/.
export MONO_REGISTRY_PATH="${MONO_REGISTRY_PATH:-$RUN/registry}"
export MONO_EVENTLOG_TYPE="${MONO_EVENTLOG_TYPE:-local:$RUN/eventlog}"

# reg_set 'SOFTWARE\Key\Sub' name value: writes one HKLM string value, as an installer would.
reg_set() {
    local dir="$MONO_REGISTRY_PATH/LocalMachine/$(echo "$1" | tr '\\' '/' | tr 'A-Z' 'a-z')"
    local file="$dir/values.xml"
    mkdir -p "$dir"
    [ -f "$file" ] || echo "<values>" > "$file"
    grep -v -e "^</values>" "$file" | awk -v n="$2" 'BEGIN{skip=0} $0=="<value name=\""n"\"" {skip=2} skip>0 {skip--; next} {print}' > "$file.tmp"
    printf '<value name="%s"\ntype="string">%s</value>\n</values>\n' "$2" "$3" >> "$file.tmp"
    mv "$file.tmp" "$file"
}

seed_registry() {
    # US addressing (010): the address engine's data folder (Path) and the TIGER data folder (PATH).
    reg_set 'SOFTWARE\Wow6432Node\Loqate\Data' Path "$ROOT/stubs/com.loqate/data"
    reg_set 'SOFTWARE\Wow6432Node\Loqate\Data' PATH "$ROOT/stubs/CSTiger/data"
    # The install folder (default value of the product key), as the installer lays it out: its
    # website/ folder holds the four web apps, its config/ folder the matching service's sample
    # configuration with the folder filled in, and that configuration is registered.
    local inst="$RUN/install"
    mkdir -p "$inst/website" "$inst/config" "$inst/output"
    for app in 009_lanvaTro2Service/src/lanvaTro2Site 008_lanvaTro2Service/src/lanvaTro2Service \
               010_USAddressingWebService/src/USAddressingWebService 004_valsaDex/src/valsaDex; do
        ln -sfn "$ROOT/$app" "$inst/website/$(basename "$app")"
    done
    for f in "$ROOT"/008_lanvaTro2Service/src/lanvaTro2Service/config/*.xml; do
        sed "s#%INSTALLDIR%#$inst#g" "$f" > "$inst/config/$(basename "$f")"
    done
    reg_set 'SOFTWARE\findIT S2' "" "$inst"
    reg_set 'SOFTWARE\findIT S2' Features 'ADDR;PORT=8080'
    reg_set 'SOFTWARE\findIT S2' xmlConfigPath "$inst/config/lanvaTro2Configuration.xml"
    reg_set 'SOFTWARE\findIT S2' fileHash "$(openssl dgst -md5 -binary "$inst/config/lanvaTro2Configuration.xml" | base64)"
}

build() {
    need mono-complete
    (cd "$ROOT" && dotnet build Backend.sln -v q -nologo >"$RUN/build.log" 2>&1) || { tail -30 "$RUN/build.log"; exit 1; }
}

# web_app <name> <app folder> <port>: one fastcgi-mono-server4 and one nginx server block.
web_app() {
    local name=$1 dir=$2 port=$3 fcgi=$(( $3 + 1000 ))
    fastcgi-mono-server4 /applications=/:"$dir"/ /socket=tcp:127.0.0.1:$fcgi \
        /logfile="$RUN/$name.fcgi.log" >"$RUN/$name.out" 2>&1 &
    echo $! >> "$RUN/pids"
    echo "  $name: PID $! http://127.0.0.1:$port/"
    cat >> "$RUN/nginx.conf" <<CONF
  server {
    listen 127.0.0.1:$port;
    root $dir;
    location / {
      fastcgi_pass 127.0.0.1:$fcgi;
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
    }
  }
CONF
}

start_web() {
    need nginx-light mono-fastcgi-server4
    [ -f "$RUN/pids" ] && kill $(cat "$RUN/pids") 2>/dev/null || true
    rm -f "$RUN/pids"
    printf 'pid %s/nginx.pid;\nerror_log %s/nginx.error.log;\nevents {}\nhttp {\n  access_log off;\n  client_body_temp_path %s;\n' \
        "$RUN" "$RUN" "$RUN" > "$RUN/nginx.conf"
    # Web apps: name, app folder, port.
    # The site starts in its app folder: its Web.config names its configuration files relative to it.
    (cd "$ROOT/009_lanvaTro2Service/src/lanvaTro2Site" && web_app lanvaTro2Site "$ROOT/009_lanvaTro2Service/src/lanvaTro2Site" 53100)
    web_app USAddressingWebService "$ROOT/010_USAddressingWebService/src/USAddressingWebService" 53103
    web_app lanvaTro2Service "$ROOT/008_lanvaTro2Service/src/lanvaTro2Service" 53101
    # valsaDex starts in its app folder: its Web.config names the engine data folder relative to it.
    (cd "$ROOT/004_valsaDex/src/valsaDex" && web_app valsaDex "$ROOT/004_valsaDex/src/valsaDex" 53102)
    printf '}\n' >> "$RUN/nginx.conf"
    nginx -c "$RUN/nginx.conf"
    echo "  nginx: PID $(cat "$RUN/nginx.pid")"
    cat "$RUN/nginx.pid" >> "$RUN/pids"
}

program=$1; shift || true
case "$program" in
    AppendToPath)
        build; seed_registry
        exec mono "$ROOT/002_AppendToPath/src/bin/Debug/net48/AppendToPath.exe" "$@" ;;
    lanvaTro2IIS6Config)
        need xvfb; build; seed_registry
        exec xvfb-run -a mono "$ROOT/006_lanvaTro2IIS6Config/src/bin/Debug/net48/lanvaTro2IIS6Config.exe" "$@" ;;
    lanvaTro2IIS7Config)
        need xvfb; build; seed_registry
        exec xvfb-run -a mono "$ROOT/007_lanvaTro2IIS7Config/src/bin/Debug/net48/lanvaTro2IIS7Config.exe" "$@" ;;
    lanvaTro2UpdateKeys)
        build; seed_registry; need xvfb
        exec xvfb-run -a mono "$ROOT/001_lanvaTro2UpdateKeys/src/bin/Debug/net48/lanvaTro2UpdateKeys.exe" "$@" ;;
    web)
        build; seed_registry
        start_web ;;
    *)
        sed -n '2,3p' "$0"; exit 2 ;;
esac
