#!/usr/bin/env python3
"""Stand-in for ACLog's TCP API, the logbook that SatTrack's ACLog class talks to.

Listens on 127.0.0.1:PORT (default 1100, the PortACLog setting), prints every <CMD> it receives
and keeps the field values it was sent. A line typed on standard input sends one of the two
events that ACLog.clientACLog_DataReceived reads to every connected program:
  grid JO65      a grid update: TXTENTRYGRID with that VALUE
  call OZ1ABC    a call-tab event: CALLTABEVENT with that CALL
  fields         prints the field values kept so far
Usage: python3 stubs/aclog.py [PORT]
"""
import re
import socket
import sys
import threading

fields = {}
clients = []


def serve(conn):
    buffer = ''
    while True:
        data = conn.recv(4096)
        if not data:
            break
        buffer += data.decode('utf-8', 'replace')
        while '</CMD>' in buffer:
            command, buffer = buffer.split('</CMD>', 1)
            command = command.strip() + '</CMD>'
            print('received', command, flush=True)
            update = re.search(r'<CONTROL>(.*?)</CONTROL><VALUE>(.*?)</VALUE>', command)
            if update:
                fields[update.group(1)] = update.group(2)
    clients.remove(conn)
    print('program disconnected', flush=True)


def accept(server):
    while True:
        conn, address = server.accept()
        print('program connected from %s:%d' % address, flush=True)
        clients.append(conn)
        threading.Thread(target=serve, args=(conn,), daemon=True).start()


def main():
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 1100
    server = socket.socket()
    server.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    server.bind(('127.0.0.1', port))
    server.listen()
    print('ACLog stand-in listening on 127.0.0.1:%d' % port, flush=True)
    threading.Thread(target=accept, args=(server,), daemon=True).start()
    for line in sys.stdin:
        words = line.split()
        if len(words) == 2 and words[0] == 'grid':
            event = '<CMD><UPDATE><CONTROL>TXTENTRYGRID</CONTROL><VALUE>%s</VALUE></CMD>\r\n' % words[1]
        elif len(words) == 2 and words[0] == 'call':
            event = '<CMD><CALLTABEVENT><CALL>%s</CALL><BAND>2</BAND><MODE>SSB</MODE></CMD>\r\n' % words[1]
        else:
            for name, value in sorted(fields.items()):
                print('  %s = %s' % (name, value))
            continue
        for conn in list(clients):
            conn.sendall(event.encode())
        print('sent', event.strip(), flush=True)


if __name__ == '__main__':
    main()
