#!/usr/bin/env bash
# Stand-in for the VPN gateway and the privileged helper that the macOS package installs (not the
# real ones): network namespaces jalnevo-gw (ocserv + the portal stand-in), jalnevo-cl (the app's
# tunnel) and jalnevo-ot (another device); the helper at the /Library/JALNEVO paths with its
# sudoers entry. Also GitHub's release feed (the portal stand-in over HTTPS, reached as github.com
# and api.github.com through hosts entries and a lab CA the machine trusts while the lab is up)
# and macOS's open (records the path it is given). Root only. Never touches the main namespace's
# routes or resolver beyond the lab's own veth address.
#   lab.sh up | down | other-device USER PASS
set -eu
here=$(cd "$(dirname "$0")" && pwd)
repo=$(cd "$here/../.." && pwd)
LAB=/var/tmp/jalnevo-lab
DIR=/Library/JALNEVO
PORTAL=http://10.77.0.1:8080
GITHUB_CA=/usr/local/share/ca-certificates/jalnevo-lab-release.crt

in_ns() { local ns=$1; shift; ip netns exec "$ns" "$@"; }

# ca PREFIX CN: a self-signed CA at PREFIX-cert.pem / PREFIX-key.pem.
ca() {
    certtool --generate-privkey --outfile "$1-key.pem" 2>/dev/null
    printf 'cn = "%s"\nca\ncert_signing_key\nexpiration_days = 3650\n' "$2" > "$1.tmpl"
    certtool --generate-self-signed --load-privkey "$1-key.pem" --template "$1.tmpl" --outfile "$1-cert.pem" 2>/dev/null
}

# cert PREFIX CA-PREFIX NAMES: a server certificate signed by the CA, for the template lines NAMES.
cert() {
    certtool --generate-privkey --outfile "$1-key.pem" 2>/dev/null
    printf '%b\ntls_www_server\nsigning_key\nencryption_key\nexpiration_days = 3650\n' "$3" > "$1.tmpl"
    certtool --generate-certificate --load-privkey "$1-key.pem" --load-ca-certificate "$2-cert.pem" \
        --load-ca-privkey "$2-key.pem" --template "$1.tmpl" --outfile "$1-cert.pem" 2>/dev/null
}

pair() { # pair NS_A IF_A ADDR_A NS_B IF_B ADDR_B   (NS "" = main namespace)
    ip link add "$2" type veth peer name "$5"
    [ -n "$1" ] && ip link set "$2" netns "$1"
    ip link set "$5" netns "$4"
    ${1:+in_ns $1} ip addr add "$3" dev "$2"
    ${1:+in_ns $1} ip link set "$2" up
    in_ns "$4" ip addr add "$6" dev "$5"
    in_ns "$4" ip link set "$5" up
}

up() {
    if ip netns list | grep -q '^jalnevo-gw' && curl -sf -o /dev/null "$PORTAL/api/products"; then
        echo "lab already up"; return 0
    fi
    down >/dev/null 2>&1 || true
    mkdir -p "$LAB/portal"

    # Networks: main 10.77.0.2 <-> gw 10.77.0.1, cl 10.77.1.2 <-> gw 10.77.1.1, ot 10.77.2.2 <-> gw 10.77.2.1
    for ns in jalnevo-gw jalnevo-cl jalnevo-ot; do ip netns add $ns; in_ns $ns ip link set lo up; done
    pair "" jn-main 10.77.0.2/24 jalnevo-gw jn-gw0 10.77.0.1/24
    pair jalnevo-cl jn-cl 10.77.1.2/24 jalnevo-gw jn-gw1 10.77.1.1/24
    pair jalnevo-ot jn-ot 10.77.2.2/24 jalnevo-gw jn-gw2 10.77.2.1/24
    in_ns jalnevo-cl ip route add default via 10.77.1.1
    in_ns jalnevo-ot ip route add default via 10.77.2.1
    in_ns jalnevo-gw sysctl -qw net.ipv4.ip_forward=1

    # Certificates: a self-signed CA and the gateway's certificate (not trusted by clients).
    ca "$LAB/ca" "JALNEVO Lab CA"
    cert "$LAB/server" "$LAB/ca" 'cn = "10.77.1.1"\nip_address = "10.77.1.1"\nip_address = "10.77.2.1"'

    # The portal stand-in, with the node list.
    cat > "$LAB/portal/profile.xml" <<XML
<?xml version="1.0" encoding="UTF-8"?>
<AnyConnectProfile xmlns="http://schemas.xmlsoap.org/encoding/AnyConnectProfile.xsd">
  <ServerList>
    <HostEntry><HostName>Lab HK</HostName><HostAddress>10.77.1.1</HostAddress><UserGroup>hk</UserGroup></HostEntry>
    <HostEntry><HostName>Lab Offline</HostName><HostAddress>10.77.1.9</HostAddress><UserGroup>hk</UserGroup></HostEntry>
  </ServerList>
</AnyConnectProfile>
XML
    dotnet build "$repo/stubs/Portal/Portal.csproj" -o "$LAB/portal-bin" -v q -nologo >"$LAB/portal-build.log" 2>&1
    github
    nohup ip netns exec jalnevo-gw dotnet "$LAB/portal-bin/Portal.dll" "$LAB/portal" "$PORTAL" "$LAB/occtl.socket" \
        https://10.77.0.1:443 >"$LAB/portal.log" 2>&1 &
    echo $! > "$LAB/portal.pid"

    # ocserv: PAM auth through the portal's /gateway/auth, the lab's PAM file bind-mounted over
    # /etc/pam.d/ocserv inside the gateway's own mount namespace only.
    cat > "$LAB/pam-auth.sh" <<SH
#!/bin/sh
PATH=/usr/sbin:/usr/bin:/sbin:/bin
IFS= read -r PW || true
code=\$(curl -s -o /dev/null -w '%{http_code}' --data-urlencode "username=\$PAM_USER" --data-urlencode "password=\$PW" $PORTAL/gateway/auth)
[ "\$code" = 200 ]
SH
    chmod 755 "$LAB/pam-auth.sh"
    printf 'auth required pam_exec.so expose_authtok quiet %s\naccount required pam_permit.so\n' "$LAB/pam-auth.sh" > "$LAB/pam-ocserv"
    cat > "$LAB/ocserv.conf" <<CONF
auth = "pam"
listen-host = 10.77.1.1
tcp-port = 443
udp-port = 443
run-as-user = nobody
run-as-group = nogroup
socket-file = $LAB/ocserv.sock
server-cert = $LAB/server-cert.pem
server-key = $LAB/server-key.pem
isolate-workers = false
max-clients = 16
max-same-clients = 0
max-ban-score = 0
keepalive = 32400
dpd = 90
try-mtu-discovery = false
tls-priorities = "NORMAL:%SERVER_PRECEDENCE"
auth-timeout = 240
cookie-timeout = 300
deny-roaming = false
rekey-time = 172800
rekey-method = ssl
use-occtl = true
occtl-socket-file = $LAB/occtl.socket
pid-file = $LAB/ocserv.pid
device = vpns
predictable-ips = true
ipv4-network = 192.168.77.0
ipv4-netmask = 255.255.255.0
route = 10.77.0.0/255.255.255.0
route = 10.77.2.0/255.255.255.0
ping-leases = false
cisco-client-compat = true
dtls-legacy = true
CONF
    nohup ip netns exec jalnevo-gw sh -c "mount --bind '$LAB/pam-ocserv' /etc/pam.d/ocserv && exec ocserv -f -c '$LAB/ocserv.conf'" \
        >"$LAB/ocserv.log" 2>&1 &

    install_helper

    for _ in $(seq 1 100); do
        curl -sf -o /dev/null "$PORTAL/api/products" && [ -S "$LAB/occtl.socket" ] && { echo "lab up"; return 0; }
        sleep 0.3
    done
    echo "lab did not come up; see $LAB/*.log" >&2
    return 1
}

# GitHub's release feed, served by the portal: a second lab CA (not the gateway's) that the machine
# trusts while the lab is up signs github.com and api.github.com, which point at the gateway address;
# one release newer than the app, a placeholder package and its manifest. macOS's open gets a
# stand-in that records the path it is given.
github() {
    local version tag dir
    ca "$LAB/release-ca" "JALNEVO Lab Release CA"
    cert "$LAB/portal/github" "$LAB/release-ca" 'cn = "github.com"\ndns_name = "github.com"\ndns_name = "api.github.com"'
    cp "$LAB/release-ca-cert.pem" "$GITHUB_CA"
    update-ca-certificates >/dev/null 2>&1
    printf '10.77.0.1 github.com api.github.com # jalnevo-lab\n' >> /etc/hosts

    version=$(sed -n 's:.*<Version>\(.*\)</Version>.*:\1:p' "$repo/SslVpnClient/SslVpnClient.Core.csproj")
    tag="macos-v${version%.*}.$(( ${version##*.} + 1 ))"
    dir="$LAB/portal/releases/$tag"
    mkdir -p "$dir"
    head -c 200000 /dev/urandom > "$dir/JALNEVO.pkg"
    printf '{"files":[{"name":"JALNEVO.pkg","sha256":"%s","size":%s}]}\n' \
        "$(sha256sum "$dir/JALNEVO.pkg" | cut -d' ' -f1)" "$(stat -c %s "$dir/JALNEVO.pkg")" > "$dir/manifest.json"

    cat > /usr/local/bin/open <<SH
#!/bin/sh
# Stand-in for macOS's open while the lab is up (not the real one): records the path it is given.
printf '%s\n' "\$1" >> $LAB/open.log
SH
    chmod 755 /usr/local/bin/open
}

# The privileged helper, as the macOS package installs it at the HelperInstall paths.
install_helper() {
    mkdir -p "$DIR/vpnhost" "$DIR/lib"
    cat > "$DIR/oc-run" <<'SH'
#!/bin/sh
# Stand-in for the helper's launcher: the VPN host runs in the lab's client namespace with a private /run.
exec ip netns exec jalnevo-cl sh -c 'mount -t tmpfs tmpfs /run && exec /Library/JALNEVO/jalnevo-vpnhost "$@"' oc-run "$@"
SH
    printf '#!/bin/sh\n# Stand-in for the VPN host wrapper.\nexec /Library/JALNEVO/vpnhost/jalnevo-vpnhost "$@"\n' > "$DIR/jalnevo-vpnhost"
    cat > "$DIR/jalnevo-vpnc-script" <<'SH'
#!/bin/sh
# Stand-in for the split-tunnel script: the lab's "direct" range (10.77.2.0/25) stays outside the
# tunnel, then the stock script runs. With kill-switch the routes are left in place on disconnect.
if [ "${1:-}" = kill-switch ] && [ "${reason:-}" = disconnect ]; then
    exit 0
fi
export CISCO_SPLIT_EXC=1 CISCO_SPLIT_EXC_0_ADDR=10.77.2.0 CISCO_SPLIT_EXC_0_MASK=255.255.255.128 CISCO_SPLIT_EXC_0_MASKLEN=25
exec /Library/JALNEVO/vpnc-script
SH
    chmod 755 "$DIR/oc-run" "$DIR/jalnevo-vpnhost" "$DIR/jalnevo-vpnc-script"
    ln -sf /usr/sbin/openconnect "$DIR/vpnhost/jalnevo-vpnhost"
    ln -sf /usr/share/vpnc-scripts/vpnc-script "$DIR/vpnc-script"
    ln -sf "$(ls /usr/lib/*/libopenconnect.so.5 | head -1)" "$DIR/lib/libopenconnect.so.5"
    printf 'Defaults!%s !use_pty\nALL ALL=(root) NOPASSWD: %s\n' "$DIR/oc-run" "$DIR/oc-run" > /etc/sudoers.d/jalnevo
    chmod 440 /etc/sudoers.d/jalnevo
}

# Another device holding the account's slot: openconnect from jalnevo-ot, in the background.
other_device() {
    local pin
    pin=$(certtool --certificate-info --infile "$LAB/server-cert.pem" | grep -o 'pin-sha256:[^ ]*' | head -1)
    printf '%s\n' "$2" | ip netns exec jalnevo-ot sh -c 'mount -t tmpfs tmpfs /run && exec openconnect "$@"' ot \
        --protocol=anyconnect --user="$1" --passwd-on-stdin --non-inter --servercert "$pin" \
        --script=/usr/share/vpnc-scripts/vpnc-script --pid-file="$LAB/other-device.pid" -b https://10.77.1.1 \
        >>"$LAB/other-device.log" 2>&1
}

down() {
    for f in "$LAB"/other-device.pid "$LAB"/ocserv.pid "$LAB"/portal.pid; do
        [ -f "$f" ] && kill "$(cat "$f")" 2>/dev/null || true
    done
    for ns in jalnevo-cl jalnevo-ot jalnevo-gw; do
        ip netns pids $ns 2>/dev/null | xargs -r kill 2>/dev/null || true
    done
    sleep 0.5
    for ns in jalnevo-cl jalnevo-ot jalnevo-gw; do
        ip netns pids $ns 2>/dev/null | xargs -r kill -9 2>/dev/null || true
        ip netns del $ns 2>/dev/null || true
    done
    ip link del jn-main 2>/dev/null || true
    rm -rf "$DIR" /etc/sudoers.d/jalnevo "$LAB" /usr/local/bin/open
    if [ -f "$GITHUB_CA" ]; then
        rm -f "$GITHUB_CA"
        find /etc/ssl/certs -lname '*jalnevo-lab-release*' -delete
        update-ca-certificates >/dev/null 2>&1
    fi
    grep -v '# jalnevo-lab$' /etc/hosts > /tmp/jalnevo-hosts; cat /tmp/jalnevo-hosts > /etc/hosts; rm -f /tmp/jalnevo-hosts
    echo "lab down"
}

case "${1:-}" in
    up) up ;;
    down) down ;;
    other-device) other_device "$2" "$3" ;;
    *) echo "usage: $0 up|down|other-device USER PASS" >&2; exit 2 ;;
esac
