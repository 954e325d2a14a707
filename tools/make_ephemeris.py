#!/usr/bin/env python3
"""Makes src/SoulFormula/Data/*.bin, the ephemeris tables that Astro/EphemerisTable.cs loads.

Needs Swiss Ephemeris' swetest (Debian: swetest, swe-basic-data, swe-standard-data).
Layout: little-endian double start JD (UT), double step in days, int32 count, count float32 longitudes.
"""
import os, struct, subprocess

START, END = 2085900.5, 2821000.5          # inputs of 1000-2999 plus a 3660-day best-day scan
BODIES = [  # file, swetest letter, step in days
    ("sun", "0", 1), ("mercury", "2", 1), ("venus", "3", 1), ("mars", "4", 1),
    ("jupiter", "5", 5), ("saturn", "6", 5), ("chiron", "D", 5),
    ("uranus", "7", 10), ("neptune", "8", 10), ("pluto", "9", 10), ("node", "t", 0.5),
]
CHUNK = 36524                               # swetest stops at 36525 lines a call
OUT = os.path.join(os.path.dirname(__file__), "..", "src", "SoulFormula", "Data")

def longitudes(letter, start, step, n):
    out = subprocess.run(["swetest", "-ut", "-bj%.6f" % start, "-n%d" % n, "-s%s" % step,
                          "-fl", "-head", "-p" + letter], capture_output=True, text=True, check=True).stdout
    values = [float(x) for x in out.split() if not x.startswith("*") and x.replace(".", "").replace("-", "").isdigit()]
    assert len(values) == n, (letter, start, len(values))
    return values

for name, letter, step in BODIES:
    count = int(round((END - START) / step)) + 1
    values = []
    while len(values) < count:
        values += longitudes(letter, START + len(values) * step, step, min(CHUNK, count - len(values)))
    with open(os.path.join(OUT, name + ".bin"), "wb") as f:
        f.write(struct.pack("<ddi", START, step, count))
        f.write(struct.pack("<%df" % count, *values))
    print(name, count)
