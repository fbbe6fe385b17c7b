#!/usr/bin/env python3
# Stand-in for a MelriVan RX on a serial port (the device can't be had here): a pseudo-terminal,
# linked where Mono looks for serial ports, whose other end answers the probe and the firmware
# upload that the updater speaks. It prints "probe" for each probe, keeps the data of the packets
# it accepts in --image, and removes its link when it stops. Needs stubs/run's preload in the
# updater (modemlines.c).
import argparse, os, signal, struct, sys, tty

PACKET_LENGTH = 140

p = argparse.ArgumentParser()
p.add_argument("--link", default="/dev/ttyUSB9")
p.add_argument("--product", type=int, default=822083584)
p.add_argument("--version", default="0,3,2,1", help="the 4 bytes of the 'v' reply")
p.add_argument("--serial", default="MVRX0000000001", help="14 characters")
p.add_argument("--image", default="rx-image.bin", help="where the uploaded data is kept")
p.add_argument("--refuse", type=int, default=0, help="refuse this packet (1 is the first)")
p.add_argument("--no-upload", action="store_true", help="give no answer to 'e'")
a = p.parse_args()

master, slave = os.openpty()
tty.setraw(slave)
if os.path.lexists(a.link):
    os.remove(a.link)
os.symlink(os.ttyname(slave), a.link)
signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))


def read(count):
    data = b""
    while len(data) < count:
        data += os.read(master, count - len(data))
    return data


packets = 0
try:
    while True:
        command = read(1)
        if command == b"-":
            print("probe", flush=True)
            os.write(master, b"+")
        elif command == b"?":
            os.write(master, struct.pack("<I", a.product))
        elif command == b"v":
            os.write(master, bytes(int(b) for b in a.version.split(",")))
        elif command == b"n":
            os.write(master, a.serial.encode("ascii"))
        elif command == b"e" and not a.no_upload:
            packets = 0
            open(a.image, "wb").close()
            os.write(master, b"1")
        elif command == b"f":
            data = read(PACKET_LENGTH)
            packets += 1
            if packets == a.refuse:
                os.write(master, b"0")
                continue
            with open(a.image, "ab") as image:
                image.write(data)
            os.write(master, b"1")
finally:
    os.remove(a.link)
