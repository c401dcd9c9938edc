# Sourced by start.sh and test.sh: points the program at the stand-ins on this machine.
export PORTAL_HTTP="${PORTAL_HTTP:-http://127.0.0.1:5080}"
export PORTAL_HTTPS_PORT="${PORTAL_HTTPS_PORT:-5443}"
export ApiBaseUrl="$PORTAL_HTTP/api"
export WebBaseUrl="$PORTAL_HTTP"
export UpdateDownloadUrl="https://localhost:$PORTAL_HTTPS_PORT/downloads"
export PurchaseUrl="$PORTAL_HTTP/pricing.php"
export MONO_IOMAP=all

# Starts the web service stand-in unless it already answers (PORTAL_PID is set when started
# here), then makes this machine trust its HTTPS certificate.
start_portal() {
  if ! curl -s -o /dev/null "$PORTAL_HTTP/"; then
    dotnet stubs/PortalServer/bin/Debug/net10.0/PortalServer.dll --urls "$PORTAL_HTTP" >/tmp/portal.log 2>&1 &
    PORTAL_PID=$!
    for _ in $(seq 120); do
      curl -s -o /dev/null "$PORTAL_HTTP/" && break
      sleep 0.5
    done
  fi
  bash stubs/trust-cert.sh >/dev/null
}
