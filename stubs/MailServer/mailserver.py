#!/usr/bin/env python3
"""Stand-in mail server for Mail plug-in runs: a small SMTP + POP3 server on loopback only.

SMTP stores every message it receives as a numbered .eml file in the mailbox folder; POP3 serves
that folder's files, in file-name order, to the one user it knows.
  mailserver.py --dir MAILBOX [--smtp 2525] [--pop3 2110] [--user u@example.test] [--password pw]
"""
import argparse, base64, os, socketserver, threading

ARGS = None


def messages():
    return sorted(f for f in os.listdir(ARGS.dir) if f.endswith('.eml'))


class Session(socketserver.StreamRequestHandler):
    def send(self, line):
        self.wfile.write((line + '\r\n').encode())

    def lines(self):
        for raw in self.rfile:
            yield raw.decode('utf-8', 'replace').rstrip('\r\n')


class Smtp(Session):
    def handle(self):
        self.send('220 localhost stand-in SMTP')
        authed, lines = False, self.lines()
        for line in lines:
            verb = line.split(' ', 1)[0].upper()
            if verb in ('EHLO', 'HELO'):
                self.send('250-localhost')
                self.send('250 AUTH PLAIN LOGIN')
            elif verb == 'AUTH':
                parts = line.split()
                if parts[1].upper() == 'PLAIN':
                    if len(parts) > 2:
                        blob = parts[2]
                    else:
                        self.send('334 ')
                        blob = next(lines)
                    _, user, password = base64.b64decode(blob).decode().split('\0')
                else:
                    self.send('334 VXNlcm5hbWU6')
                    user = base64.b64decode(next(lines)).decode()
                    self.send('334 UGFzc3dvcmQ6')
                    password = base64.b64decode(next(lines)).decode()
                authed = user == ARGS.user and password == ARGS.password
                self.send('235 ok' if authed else '535 authentication failed')
            elif verb in ('MAIL', 'RCPT', 'RSET', 'NOOP'):
                self.send('250 ok' if authed or verb != 'MAIL' else '530 authentication required')
            elif verb == 'DATA':
                self.send('354 end with .')
                body = []
                for data in lines:
                    if data == '.':
                        break
                    body.append(data[1:] if data.startswith('..') else data)
                name = os.path.join(ARGS.dir, '%06d.eml' % (len(messages()) + 1))
                with open(name, 'w', newline='') as f:
                    f.write('\r\n'.join(body) + '\r\n')
                self.send('250 stored')
            elif verb == 'QUIT':
                self.send('221 bye')
                return
            else:
                self.send('502 not implemented')


class Pop3(Session):
    def handle(self):
        self.send('+OK stand-in POP3')
        user, authed = None, False
        for line in self.lines():
            verb, _, arg = line.partition(' ')
            verb = verb.upper()
            files = messages()
            if verb == 'CAPA':
                self.send('+OK')
                self.send('USER')
                self.send('UIDL')
                self.send('.')
            elif verb == 'USER':
                user = arg
                self.send('+OK')
            elif verb == 'PASS':
                authed = user == ARGS.user and arg == ARGS.password
                self.send('+OK' if authed else '-ERR authentication failed')
            elif verb == 'QUIT':
                self.send('+OK bye')
                return
            elif not authed:
                self.send('-ERR not authenticated')
            elif verb == 'STAT':
                self.send('+OK %d %d' % (len(files), sum(self.size(f) for f in files)))
            elif verb in ('LIST', 'UIDL') and not arg:
                self.send('+OK')
                for i, f in enumerate(files, 1):
                    self.send('%d %s' % (i, self.size(f) if verb == 'LIST' else f))
                self.send('.')
            elif verb in ('LIST', 'UIDL', 'RETR'):
                n = int(arg)
                if not 1 <= n <= len(files):
                    self.send('-ERR no such message')
                elif verb == 'RETR':
                    self.send('+OK')
                    with open(os.path.join(ARGS.dir, files[n - 1]), newline='') as f:
                        for data in f.read().split('\r\n')[:-1]:
                            self.send('.' + data if data.startswith('.') else data)
                    self.send('.')
                else:
                    self.send('+OK %d %s' % (n, self.size(files[n - 1]) if verb == 'LIST' else files[n - 1]))
            elif verb in ('NOOP', 'RSET', 'DELE'):
                self.send('+OK')
            else:
                self.send('-ERR not implemented')

    def size(self, name):
        return os.path.getsize(os.path.join(ARGS.dir, name))


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


def main():
    global ARGS
    p = argparse.ArgumentParser()
    p.add_argument('--dir', required=True)
    p.add_argument('--smtp', type=int, default=2525)
    p.add_argument('--pop3', type=int, default=2110)
    p.add_argument('--user', default='robot@example.test')
    p.add_argument('--password', default='secret')
    ARGS = p.parse_args()
    os.makedirs(ARGS.dir, exist_ok=True)
    servers = [Server(('127.0.0.1', ARGS.smtp), Smtp), Server(('127.0.0.1', ARGS.pop3), Pop3)]
    for s in servers[1:]:
        threading.Thread(target=s.serve_forever, daemon=True).start()
    print('serving SMTP on %d, POP3 on %d' % (ARGS.smtp, ARGS.pop3), flush=True)
    servers[0].serve_forever()


if __name__ == '__main__':
    main()
