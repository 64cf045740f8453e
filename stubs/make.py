# Stand-in for the maker's recipe and patch, which can't be had. Writes into stubs/out/ the two gzip
# resources that src/FirstBuild.cs embeds, `recipe` and `delta`, and sample input that matches them:
# samsho2.zip (the 063-* ROMs), neogeo.zip (000-lo.lo), NGCD.cue with 40 BINs, the full-disc NGCD.bin
# (sparse), and expected.iso, the image that the build must produce. All data is seeded random bytes;
# the expected image is worked out here by the rules that the code and its comments state.
import gzip, hashlib, os, random, struct, zipfile

OUT = os.path.join(os.path.dirname(os.path.abspath(__file__)), "out")
SECTOR, DISC = 2352, 723402288
LO, HIGH, LOW, FIX, FIX_COPY, SOUND, SPRITE = 0x8000, 0x20000, 0x120000, 0x220000, 0x240000, 0x250000, 0x400000
ISO = SPRITE + 0x20000 * 128
rnd = random.Random(2)
pack = lambda *v: struct.pack("<%di" % len(v), *v)

names = ["000-lo.lo", "063-p1.bin", "063-s1.bin", "063-m1.bin"] + ["063-c%d.bin" % i for i in range(1, 9)] + ["063-v%d.bin" % i for i in range(1, 5)]
roms = [bytearray(rnd.randbytes(n)) for n in [0x10000, 0x200000, 0x20000, 0x20000] + [0x200000] * 11 + [0x100000]]
iso = bytearray(ISO)

# Voices: quiet 4-bit ADPCM that stays at step 0 (nibbles 0, 1, 8, 9 move the value by 2 or 6) and
# within +-7, so no sample is loud, the whole decode is kept and the output rounds to silence. The m1
# table words count 256-byte blocks in the voice ROMs, which sit 0x200000 apart; the end is inclusive.
filters = {11025: [1 << 22] * 4, 22050: [1 << 21, 1 << 22, 1 << 22, 1 << 22, 1 << 21]}
voices, dest = [], SOUND
move = lambda n: (-1 if n & 8 else 1) * (2, 6)[n & 1]
for i in range(12):
    k, blocks, rate = i % 4, rnd.randrange(2, 9), (11025, 22050)[i // 4 % 2]
    at, value, nibbles = 0x10000 * (i // 4 + 1), 0, []
    for _ in range(blocks * 512):
        n = rnd.choice([n for n in (0, 1, 8, 9) if abs(value + move(n)) <= 7])
        value += move(n)
        nibbles.append(n)
    roms[12 + k][at:at + blocks * 256] = bytes(nibbles[j] << 4 | nibbles[j + 1] for j in range(0, len(nibbles), 2))
    start = (k * 0x200000 + at) // 256
    roms[3][0x400 + 4 * i:0x408 + 4 * i] = struct.pack("<HH", start, start + blocks - 1)
    size = (max(16, min(65500, max(1, round(blocks * 512 * rate / 18518.5185)))) + 1) & ~1
    voices.append((0x400 + 4 * i, rate, dest, size))
    dest += size

iso[LO:LO + 0x10000] = roms[0]
for area, half in ((HIGH, roms[1][0x100000:]), (LOW, roms[1][:0x100000])):
    iso[area:area + 0x100000:2], iso[area + 1:area + 0x100000:2] = half[1::2], half[0::2]
swap = bytes((b << 4 | b >> 4) & 255 for b in range(256))
for k in range(0x20000):
    iso[FIX + k] = swap[roms[2][(k & ~31) + (k % 4 ^ 2) * 8 + k // 4 % 8]]
iso[FIX_COPY:FIX_COPY + 0x2000] = iso[FIX:FIX + 0x2000]

# Sprites: every output tile is 32 units (row, half) of 4 bytes, one a pixel pair; plane q gives
# bit 2j of its byte to bit 4+q of byte j and bit 2j+1 to bit q. Negative tiles stay zero.
tiles = [-1 if rnd.randrange(16) == 0 else rnd.randrange(0x20000) for _ in range(0x20000)]
planes = [bytearray(0x20000 * 32) for _ in range(4)]
for tile, source in enumerate(tiles):
    if source >= 0:
        pair, off, u = 4 + 2 * (source // 0x8000), source % 0x8000 * 64, tile * 32
        for q in range(4):
            rom = roms[pair + q // 2]
            planes[q][u:u + 32:2] = rom[off + 32 + q % 2:off + 64:2]
            planes[q][u + 1:u + 32:2] = rom[off + q % 2:off + 32:2]
sprite = bytearray(0x20000 * 128)
for j in range(4):
    byte = 0
    for q in range(4):
        table = bytes((b >> 2 * j & 1) << 4 + q | (b >> 2 * j + 1 & 1) << q for b in range(256))
        byte |= int.from_bytes(planes[q].translate(table), "little")
    sprite[j::4] = byte.to_bytes(0x20000 * 32, "little")
iso[SPRITE:] = sprite

# The patch writes a header and fills the tiles that the map leaves negative.
patch = bytearray(ISO)
patch[:LO] = rnd.randbytes(LO)
for tile, source in enumerate(tiles):
    if source < 0:
        patch[SPRITE + tile * 128:SPRITE + tile * 128 + 128] = rnd.randbytes(128)
image = (int.from_bytes(iso, "little") ^ int.from_bytes(patch, "little")).to_bytes(ISO, "little")

# Tracks 2-40 are audio; the full disc holds them 7500 sectors apart after the data track.
lengths = [SECTOR * rnd.randrange(8, 40) for _ in range(39)]
offsets = [SECTOR * 7500 * (t + 1) for t in range(39)]
audio = [rnd.randbytes(n) for n in lengths]
cue = 'FILE "samsho2_ss.iso" BINARY\r\n  TRACK 01 MODE1/2048\r\n    INDEX 01 00:00:00\r\n'
cue += "".join('FILE "%02d_ngcd.bin" BINARY\r\n  TRACK %02d AUDIO\r\n    INDEX 01 00:00:00\r\n' % (t, t) for t in range(2, 41))

recipe = pack(ISO) + hashlib.sha256(image).digest() + pack(len(cue)) + cue.encode()
recipe += b"".join(pack(offsets[t], lengths[t]) + hashlib.sha256(audio[t]).digest() for t in range(39))
recipe += b"".join(pack(len(rom)) + hashlib.sha256(rom).digest() for rom in roms)
recipe += pack(LO, HIGH, LOW, FIX, FIX_COPY, SPRITE) + pack(*tiles) + pack(len(filters))
recipe += b"".join(pack(rate, len(taps), *taps) for rate, taps in filters.items())
recipe += pack(len(voices)) + b"".join(pack(*v) for v in voices)

os.makedirs(OUT, exist_ok=True)
def write(name, data):
    with open(os.path.join(OUT, name), "wb") as f: f.write(data)
for name, data in (("recipe", recipe), ("delta", patch)):
    write(name, gzip.compress(data, mtime=0))
write("expected.iso", image)
for zip_name, members in (("samsho2.zip", range(1, 16)), ("neogeo.zip", [0])):
    with zipfile.ZipFile(os.path.join(OUT, zip_name), "w") as z:
        for m in members: z.writestr(zipfile.ZipInfo(names[m], (2026, 1, 1, 0, 0, 0)), roms[m], zipfile.ZIP_DEFLATED)

# NGCD.cue names one BIN a track; track 2's BIN has two extra leading sectors, which Build skips.
track1 = rnd.randbytes(SECTOR * 16)
bins = ["NGCD (Track %02d).bin" % t for t in range(1, 41)]
write(bins[0], track1)
for t in range(39): write(bins[t + 1], (rnd.randbytes(SECTOR * 2) if t == 0 else b"") + audio[t])
write("NGCD.cue", "".join('FILE "%s" BINARY\r\n  TRACK %02d %s\r\n    INDEX 01 00:00:00\r\n' % (b, t + 1, "AUDIO" if t else "MODE1/2352") for t, b in enumerate(bins)).encode())
with open(os.path.join(OUT, "NGCD.bin"), "wb") as f:
    f.write(track1)
    for t in range(39): f.seek(offsets[t]); f.write(audio[t])
    f.truncate(DISC)
