#!/usr/bin/env python3
"""Stand-in for the serial device (a microcontroller) that the plotter reads.

It opens a pseudo-terminal and links its port end to the path given as its argument, then prints
that path. Each line of numbers on standard input becomes one frame on the port: 0x55 0xAA, each
number as a little-endian 32-bit float, 0xAA 0x55. Every byte the program sends is copied to
standard output as it comes.
"""
import os
import struct
import sys
import threading
import tty


def send_frames(master):
    for line in sys.stdin:
        try:
            values = [float(word) for word in line.split()]
        except ValueError:
            print(f"not numbers, skipped: {line.strip()}", file=sys.stderr, flush=True)
            continue
        if values:
            os.write(master, b"\x55\xaa" + struct.pack(f"<{len(values)}f", *values) + b"\xaa\x55")


def main():
    path = sys.argv[1]
    master, port = os.openpty()  # the port end stays open here, so the program can reconnect
    tty.setraw(port)
    if os.path.lexists(path):
        os.remove(path)
    os.symlink(os.ttyname(port), path)
    print(path, flush=True)
    threading.Thread(target=send_frames, args=(master,), daemon=True).start()
    try:
        while True:
            sys.stdout.buffer.write(os.read(master, 4096))
            sys.stdout.buffer.flush()
    except KeyboardInterrupt:
        pass
    finally:
        os.remove(path)


if __name__ == "__main__":
    main()
