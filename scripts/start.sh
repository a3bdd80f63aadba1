#!/usr/bin/env bash
# Starts, on 127.0.0.1, the stand-in for the remote parties (stubs/MobileSignStub, port 8089) and the
# web service (fastcgi-mono-server4 on 9000 behind nginx on 8080), in the foreground; Ctrl-C or a
# TERM signal stops all of them. Build first: dotnet build MPKISigning.sln
set -eu
top=$(cd "$(dirname "$0")/.." && pwd)
web="$top/MPKISignService/src"
pki="$top/stubs/MobileSignStub/pki"
run="${TMPDIR:-/tmp}/mpki-run"
export MONO_IOMAP=all
mkdir -p "$run" "$web/files" "$web/certs" "$web/logs"
pids=()
stop() { kill "${pids[@]}" 2>/dev/null || true; wait 2>/dev/null || true; }
trap stop EXIT
trap 'exit 0' INT TERM

mono "$top/stubs/MobileSignStub/bin/Debug/net48/MobileSignStub.exe" 8089 "$pki" &
pids+=($!)
for i in $(seq 1 60); do [ -f "$pki/ca.cer" ] && curl -s -o /dev/null http://127.0.0.1:8089/ca/crl && break; sleep 1; done
# The stand-in CA's root certificate goes into Mono's trust store, where CertChecker finds roots.
certmgr -add -c Trust "$pki/ca.cer" >/dev/null

(cd "$web" && exec fastcgi-mono-server4 /applications=/:"$web" /socket=tcp:127.0.0.1:9000 /loglevels=Error) &
pids+=($!)

cat > "$run/nginx.conf" <<CONF
worker_processes 1;
daemon off;
pid $run/nginx.pid;
error_log stderr;
events { worker_connections 64; }
http {
    access_log off;
    client_max_body_size 100m;
    client_body_temp_path $run/body;
    fastcgi_temp_path $run/fastcgi;
    proxy_temp_path $run/proxy;
    uwsgi_temp_path $run/uwsgi;
    scgi_temp_path $run/scgi;
    fastcgi_read_timeout 300s;
    server {
        listen 127.0.0.1:8080;
        root $web;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_param PATH_INFO "";
            fastcgi_pass 127.0.0.1:9000;
        }
    }
}
CONF
nginx -c "$run/nginx.conf" &
pids+=($!)
echo "web service: http://127.0.0.1:8080/SignPDF.asmx, /Pkcs1.asmx, /VerifyPDF.asmx"
wait
