#!/usr/bin/env python3
"""Stand-ins for the rotor controllers that SatTrack's rotor classes drive.

Each holds a position that moves toward the last target at 3 degrees a second, prints every
command it receives and answers polls with the position:
  gs232 a|b        GS-232 on a serial line (RotorGS232A: a; RotorGS232, RotorGS232B: b). Makes a
                   pty and prints its path (the RotorComPort setting). Takes "Waaa eee", answers
                   "C2" with "+0aaa+0eee" and a line end (a) or "AZ=aaa  EL=eee" (b). Mono opens
                   the pty only with stubs/ptyshim.so preloaded (see ptyshim.c).
  pst PORT         PstRotator over UDP (RotorPST): takes the <PST><AZIMUTH>/<ELEVATION> target
                   and answers <PST>AZ?</PST><PST>EL?</PST> with AZ:... and EL:... datagrams.
  urc PORT         URC over UDP (RotorURC, RotorURCUDP): takes "SN... AZ... EL..." and answers
                   POLL with AZ=...,EL=...
  urcsocket PORT   URC over TCP (RotorURCSocket): takes {"GOTO":[az,el]} and answers {"POLL"}
                   with {"AZ":...,"EL":...}.
PORT is where the program sends (RotorSendPort); UDP replies go back to the sender.
Usage: python3 stubs/rotors.py gs232 b | pst 12000 | urc 12000 | urcsocket 12000
"""
import json
import os
import re
import socket
import sys
import time
import tty

SPEED = 3.0


class Rotor:
    def __init__(self):
        self.az = self.el = self.target_az = self.target_el = 0.0
        self.time = time.time()

    def move_to(self, az, el):
        self.position()
        self.target_az, self.target_el = az, el
        print('target az %.1f el %.1f' % (az, el), flush=True)

    def position(self):
        now = time.time()
        step = SPEED * (now - self.time)
        self.time = now
        self.az += max(-step, min(step, self.target_az - self.az))
        self.el += max(-step, min(step, self.target_el - self.el))
        return self.az, self.el


def number(text):
    return float(text.replace(',', '.'))


def gs232(rotor, variant):
    master, slave = os.openpty()
    tty.setraw(slave)
    print('GS-232%s stand-in on %s' % (variant.upper(), os.ttyname(slave)), flush=True)
    buffer = ''
    while True:
        buffer += os.read(master, 1024).decode('ascii', 'replace')
        while '\r' in buffer:
            line, buffer = buffer.split('\r', 1)
            line = line.strip()
            print('received', line, flush=True)
            target = re.match(r'W(\d+) (\d+)', line)
            if target:
                rotor.move_to(float(target.group(1)), float(target.group(2)))
            elif line == 'C2':
                az, el = rotor.position()
                reply = '+0%03d+0%03d\r\n' % (az, el) if variant == 'a' else 'AZ=%03d  EL=%03d' % (az, el)
                os.write(master, reply.encode())


def udp(rotor, port, protocol):
    sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    sock.bind(('127.0.0.1', port))
    print('%s stand-in on UDP 127.0.0.1:%d' % (protocol, port), flush=True)
    while True:
        data, sender = sock.recvfrom(4096)
        text = data.decode('utf-8', 'replace').strip()
        print('received', text, flush=True)
        if protocol == 'pst':
            az = re.search(r'<AZIMUTH>(.*?)</AZIMUTH>', text)
            el = re.search(r'<ELEVATION>(.*?)</ELEVATION>', text)
            if az and el:
                rotor.move_to(number(az.group(1)), number(el.group(1)))
            if 'AZ?' in text:
                sock.sendto(b'AZ:%.1f' % rotor.position()[0], sender)
            if 'EL?' in text:
                sock.sendto(b'EL:%.1f' % rotor.position()[1], sender)
        else:
            target = re.search(r' AZ(-?[\d.,]+) EL(-?[\d.,]+)', text)
            if target:
                rotor.move_to(number(target.group(1)), number(target.group(2)))
            elif text == 'POLL':
                sock.sendto(b'AZ=%.1f,EL=%.1f' % rotor.position(), sender)


def urcsocket(rotor, port):
    server = socket.socket()
    server.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    server.bind(('127.0.0.1', port))
    server.listen()
    print('URC stand-in on TCP 127.0.0.1:%d' % port, flush=True)
    while True:
        conn, address = server.accept()
        print('program connected from %s:%d' % address, flush=True)
        buffer = ''
        while True:
            data = conn.recv(4096)
            if not data:
                break
            buffer += data.decode('utf-8', 'replace')
            while '\r' in buffer:
                message, buffer = buffer.split('\r', 1)
                print('received', message, flush=True)
                if message == '{"POLL"}':
                    conn.sendall(b'{"AZ":%.2f,"EL":%.2f}\r' % rotor.position())
                elif message.startswith('{"GOTO"'):
                    rotor.move_to(*json.loads(message)['GOTO'])


def main():
    rotor = Rotor()
    if len(sys.argv) == 3 and sys.argv[1] == 'gs232' and sys.argv[2] in ('a', 'b'):
        gs232(rotor, sys.argv[2])
    elif len(sys.argv) == 3 and sys.argv[1] in ('pst', 'urc'):
        udp(rotor, int(sys.argv[2]), sys.argv[1])
    elif len(sys.argv) == 3 and sys.argv[1] == 'urcsocket':
        urcsocket(rotor, int(sys.argv[2]))
    else:
        sys.exit(__doc__)


if __name__ == '__main__':
    main()
