#!/usr/bin/env bash
# Stand-in for the cellular modem. socat makes a pseudo-terminal at PATH and runs the responder
# below behind it, which answers the AT dialogue from the commands it gets: it keeps the APN it was
# given and the context's state, and hands out an address only while the context is active. Each
# command it gets and each change of the context is written to standard error.
#   modem.sh PATH [--no-sim] [--refuse-attach]
# Open PATH with the serial stand-in preloaded (LD_PRELOAD=bin/libserial.so).
set -u

IMEI=353270000000017
INFO="Stand-in Modem SM-1 1.0"
CARRIER="Stand-in Net"
ADDRESS=10.64.0.2
CSQ=20

respond() {
    local no_sim=0 refuse_attach=0 apn="" active=0 command
    for option in "$@"; do
        case $option in
            --no-sim) no_sim=1 ;;
            --refuse-attach) refuse_attach=1 ;;
        esac
    done
    reply() { printf '\r\n%s\r\n' "$@" OK; }
    while IFS= read -r -d $'\r' command; do
        command=${command//$'\n'/}
        echo "modem: $command" >&2
        case $command in
            AT) reply ;;
            AT+CGSN) reply "$IMEI" ;;
            ATI) reply "$INFO" ;;
            'AT+CPIN?')
                if [ $no_sim = 1 ]; then printf '\r\n+CME ERROR: 10\r\n'; else reply "+CPIN: READY"; fi ;;
            AT+CSQ) reply "+CSQ: $CSQ,99" ;;
            'AT+COPS?')
                if [ $no_sim = 1 ]; then reply "+COPS: 0"; else reply "+COPS: 0,0,\"$CARRIER\",7"; fi ;;
            'AT+CREG?') reply "+CREG: 0,$((1 - no_sim))" ;;
            'AT+CGDCONT=1,"IP",'*)
                apn=${command#'AT+CGDCONT=1,"IP",'}
                apn=${apn//\"/}
                reply ;;
            AT+CGAUTH=1,1,*) reply ;;
            AT+CGACT=1,1)
                if [ $refuse_attach = 1 ]; then
                    printf '\r\n+CME ERROR: 148\r\n'
                else
                    active=1
                    echo "modem: context 1 active, APN \"$apn\"" >&2
                    reply
                fi ;;
            AT+CGACT=0,1)
                active=0
                echo "modem: context 1 deactivated" >&2
                reply ;;
            AT+CGPADDR=1)
                if [ $active = 1 ]; then reply "+CGPADDR: 1,\"$ADDRESS\""; else reply "+CGPADDR: 1"; fi ;;
            *) printf '\r\nERROR\r\n' ;;
        esac
    done
}

if [ "${1:-}" = --respond ]; then
    shift
    respond "$@"
    exit 0
fi
if [ $# -lt 1 ]; then
    echo "usage: $0 PATH [--no-sim] [--refuse-attach]" >&2
    exit 2
fi
path=$1
shift
exec socat PTY,link="$path",raw,echo=0 EXEC:"bash $0 --respond $*"
