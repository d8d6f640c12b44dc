#!/usr/bin/env python3
"""Stand-in for the KeyBox USB keyboard box (VID 0x1205, PID 0x1015), a device that is not here.

It serves the box's serial protocol on a pseudo-terminal, linked as COMn in the working folder (the
name KeyBoxAuto opens), lists that port for the WMI stand-in (STUB_SERIAL_PORTS), and records what it
types, one line a key, in the typed file:
  byte 1            -> its id, 0-terminated
  7, ch, 0          -> types ch
  3, then section-1 -> acknowledges, then for each character of that section's stored password
                       sends its Caps Lock state (10 on, 11 off), waits for the echo, types it; then 4
  keybox.py --id UUID --port COM7 --ports ports.txt --typed typed.txt [--password 1=Secret ...]
"""
import argparse, os, pty, tty


def main():
    p = argparse.ArgumentParser()
    p.add_argument('--id', required=True)
    p.add_argument('--port', default='COM7')
    p.add_argument('--ports', required=True)
    p.add_argument('--typed', required=True)
    p.add_argument('--password', action='append', default=[])
    a = p.parse_args()
    passwords = {int(k): v for k, v in (x.split('=', 1) for x in a.password)}
    master, slave = pty.openpty()
    tty.setraw(slave)
    if os.path.lexists(a.port):
        os.remove(a.port)
    os.symlink(os.ttyname(slave), a.port)
    with open(a.ports, 'a') as f:
        f.write('USB Serial Device (%s)\tUSB\\VID_1205&PID_1015\\%s\n' % (a.port, a.id))
    print('KeyBox %s on %s' % (a.id, a.port), flush=True)

    def read1():
        return os.read(master, 1)[0]

    def typed(ch):
        with open(a.typed, 'a') as f:
            f.write(ch + '\n')

    while True:
        b = read1()  # the slave end stays open here, so a user closing the port ends no read
        if b == 1:
            os.write(master, a.id.encode() + b'\0')
        elif b == 7:
            ch, _ = read1(), read1()
            typed(chr(ch))
        elif b == 3:
            os.write(master, b'\1')
            for ch in passwords.get(read1() + 1, ''):
                os.write(master, bytes([10 if ch.isupper() else 11]))
                read1()
                typed(ch.lower())
            os.write(master, b'\4')


if __name__ == '__main__':
    main()
