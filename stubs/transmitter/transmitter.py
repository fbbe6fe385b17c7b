#!/usr/bin/env python3
# Stand-in for a network transmitter (the device can't be had here), on a loopback address only.
# It announces itself to the updater's Impostor.Transport by UDP about once a second, its product
# id most significant byte first, and serves the FTP commands that the updater sends, keeping each
# file it receives in --dir. After RBOT it is silent for a few seconds, as a rebooting unit is.
import argparse, os, socket, socketserver, struct, threading, time

ANNOUNCE_PORT = 4810  # Impostor.Transport.ANNOUNCE_PORT
REBOOT_SECONDS = 3

p = argparse.ArgumentParser()
p.add_argument("--ip", default="127.0.0.1")
p.add_argument("--product", type=lambda text: int(text, 0), default=0x21000000)
p.add_argument("--dir", default="received", help="where the uploaded files are kept")
p.add_argument("--no-ftp", action="store_true", help="announce only; nothing answers FTP")
a = p.parse_args()
if not a.ip.startswith("127."):
    p.error("--ip must be a loopback address")
os.makedirs(a.dir, exist_ok=True)
silent_until = 0


def announce():
    udp = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    udp.bind((a.ip, 0))
    while True:
        if time.time() >= silent_until:
            udp.sendto(struct.pack(">I", a.product), (a.ip, ANNOUNCE_PORT))
        time.sleep(1)


class Ftp(socketserver.StreamRequestHandler):
    def reply(self, text):
        self.wfile.write((text + "\r\n").encode("ascii"))

    def handle(self):
        global silent_until
        passive = None
        self.reply("220 Transmitter ready")
        for line in self.rfile:
            command, _, argument = line.decode("ascii").strip().partition(" ")
            command = command.upper()
            if command == "USER":
                self.reply("331 Password required")
            elif command == "PASS":
                self.reply("230 Logged in")
            elif command == "RFMT":
                for name in os.listdir(a.dir):
                    os.remove(os.path.join(a.dir, name))
                self.reply("200 Storage formatted")
            elif command == "TYPE":
                self.reply("200 Type set")
            elif command == "PASV":
                passive = socket.create_server((a.ip, 0))
                port = passive.getsockname()[1]
                self.reply("227 Entering Passive Mode (%s,%d,%d)" % (a.ip.replace(".", ","), port >> 8, port & 255))
            elif command == "STOR" and passive:
                self.reply("150 Receiving " + argument)
                connection = passive.accept()[0]
                with connection, open(os.path.join(a.dir, os.path.basename(argument)), "wb") as stored:
                    for chunk in iter(lambda: connection.recv(65536), b""):
                        stored.write(chunk)
                passive.close()
                passive = None
                self.reply("226 Transfer complete")
            elif command == "RBOT":
                silent_until = time.time() + REBOOT_SECONDS
                self.reply("200 Rebooting")
            elif command == "QUIT":
                self.reply("221 Bye")
                return
            else:
                self.reply("502 Command not implemented")


server = None
if not a.no_ftp:
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    socketserver.ThreadingTCPServer.daemon_threads = True
    server = socketserver.ThreadingTCPServer((a.ip, 21), Ftp)
threading.Thread(target=announce, daemon=True).start()
if server:
    server.serve_forever()
else:
    threading.Event().wait()
