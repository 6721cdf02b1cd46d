#!/usr/bin/env python3
"""Stand-in for the rotary valve, a device that is not on these machines.

Answers the valve's serial protocol, as ValveControl reads it, on a pseudo-terminal: prints the
terminal's path, then serves until it is killed. Usage: valve.py CONFIG (the index 0-4).
"""
import os
import pty
import sys
import time
import tty

# Highest position of each configuration index.
MAX_POSITIONS = [2, 5, 5, 5, 6]
# Each step of a move or calibration lasts many of ValveInterface's 25 ms polls, even on a busy machine.
MOVE_SECONDS = 1.0
CALIBRATE = 10001


class Valve:
    def __init__(self, config):
        self.config = config
        self.position = 1
        # (end time, B1 reading) of each step of a move or calibration still under way.
        self.steps = []

    def reading(self):
        now = time.monotonic()
        while self.steps and self.steps[0][0] <= now:
            self.steps.pop(0)
        return self.steps[0][1] if self.steps else self.position

    def run(self, steps, position):
        end = time.monotonic()
        self.steps = []
        for seconds, reading in steps:
            end += seconds
            self.steps.append((end, reading))
        self.position = position

    def answer(self, line):
        """The reply to one command line, or None where the valve sends none."""
        command = line[3:] if line.startswith(">1 ") else line
        name = command[:2] if len(command) >= 2 else "??"
        if command == "A0#":
            return '<1 A0#"Valve"'
        if command == "A7?":
            return f'<1 A7#"{self.config}"'
        if command == "B1?":
            return f"<1 B1={self.reading()}"
        if command.startswith("B1=") and command[3:].lstrip("-").isdigit():
            target = int(command[3:])
            if target == CALIBRATE:
                # B1 reads -2 as calibration starts, then 2000 + 1 while the valve homes.
                self.run([(MOVE_SECONDS, -2), (MOVE_SECONDS, 2001)], 1)
                return None
            if 1 <= target <= MAX_POSITIONS[self.config]:
                # B1 reads 2000 + target while the valve turns.
                self.run([(MOVE_SECONDS, 2000 + target)], target)
                return None
            return f"<1 {name}!position out of range"
        return f"<1 {name}!unknown command"


def main():
    valve = Valve(int(sys.argv[1]))
    master, slave = pty.openpty()
    # Raw, so that '\r' passes through as it is and nothing is echoed back.
    tty.setraw(slave)
    print(os.ttyname(slave), flush=True)
    pending = b""
    while True:
        pending += os.read(master, 1024)
        *lines, pending = pending.split(b"\r")
        for line in lines:
            reply = valve.answer(line.decode("ascii", "replace"))
            if reply is not None:
                os.write(master, reply.encode("ascii") + b"\r")


if __name__ == "__main__":
    main()
