#!/usr/bin/env python3
"""Stand-in for a Yaesu FT-991A rig on its CAT serial line, for SatTrack's RadioFT991A driver.

Makes a pty and prints its path (the RadioComPort setting); Mono opens it only with
stubs/ptyshim.so preloaded (see ptyshim.c). It keeps both VFOs, the selected VFO and the modes,
answers FA; FB; MD0; and applies FAnnnnnnnnn; FBnnnnnnnnn; VS0; VS1; SV; MD0x; printing each
command that sets something. A line on standard input turns the VFO-A dial as an operator
would: +500 or -1000 moves it by that many Hz, a plain number sets it.
Usage: python3 stubs/ft991a.py
"""
import os
import sys
import threading
import tty

rig = {'A': 14250000, 'B': 14250000, 'selected': 'A', 'mode A': '2', 'mode B': '2'}
lock = threading.Lock()


def answer(command):
    if command in ('FA', 'FB'):
        return '%s%09d;' % (command, rig[command[1]])
    if command == 'MD0':
        return 'MD0%s;' % rig['mode ' + rig['selected']]
    if command[:2] in ('FA', 'FB') and command[2:].isdigit():
        rig[command[1]] = int(command[2:])
    elif command in ('VS0', 'VS1'):
        rig['selected'] = 'A' if command == 'VS0' else 'B'
    elif command == 'SV':
        rig['A'], rig['B'] = rig['B'], rig['A']
        rig['mode A'], rig['mode B'] = rig['mode B'], rig['mode A']
    elif command.startswith('MD0') and len(command) == 4:
        rig['mode ' + rig['selected']] = command[3]
    else:
        return '?;'
    print('%-12s VFO-A %d  VFO-B %d  selected %s  modes %s/%s' % (
        command + ';', rig['A'], rig['B'], rig['selected'], rig['mode A'], rig['mode B']), flush=True)
    return ''


def dial():
    for line in sys.stdin:
        line = line.strip()
        if line.lstrip('+-').isdigit():
            with lock:
                rig['A'] = rig['A'] + int(line) if line[0] in '+-' else int(line)
                print('dial: VFO-A %d' % rig['A'], flush=True)


def main():
    master, slave = os.openpty()
    tty.setraw(slave)
    print('FT-991A stand-in on %s' % os.ttyname(slave), flush=True)
    threading.Thread(target=dial, daemon=True).start()
    buffer = ''
    while True:
        buffer += os.read(master, 1024).decode('ascii', 'replace')
        while ';' in buffer:
            command, buffer = buffer.split(';', 1)
            with lock:
                reply = answer(command.strip())
            os.write(master, reply.encode())


if __name__ == '__main__':
    main()
