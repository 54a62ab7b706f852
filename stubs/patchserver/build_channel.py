#!/usr/bin/env python3
"""Patch-server stand-in: builds a channel folder for the launcher from a folder of game files.

Not the game's real patch server: a plain static layout that `python3 -m http.server` serves on
127.0.0.1, in the shape the launcher requests (PatchChannel, ChannelClient, ConfigLoader):

  launcher.json                                        published launcher config (all languages -> ROOT)
  news.json, status.json                               for NewsClient and StatusClient
  ROOT/CompressionGameData/version.txt                 VERSION
  ROOT/VERSION/GameDataFileList.txt.bz2                manifest: path:timestamp:size:crc32 (count line first)
  ROOT/VERSION/<path>.bz2                              each loose file
  ROOT/VERSION/data/Translate/GameDataTranslateFileList.txt   files under data/Translate* (plain text)
  ROOT/VERSION/GameDataFileList_PKG.txt.bz2            packed rows (files under --packed prefixes)
  ROOT/VERSION/<path>.gfb                              each packed file as a GFB1 block (raw deflate or stored)
  ROOT/VERSION/pkg_idx.sig                             sha256 of the reference pkg.idx (the seeded package)

--seed-package GAMEDIR writes that reference package (pkg.idx header, pkg.sp, empty pkg001.pkg) into
a game folder, which a packed update needs.

  python3 build_channel.py FILES OUT --port 8080 [--root live] [--version V] [--packed data/pack]
  python3 -m http.server 8080 --bind 127.0.0.1 --directory OUT
  mono Launcher.exe update --dir GAME --lang en --mirror http://127.0.0.1:8080
"""
import argparse, bz2, hashlib, json, os, shutil, struct, sys, zlib

LANGS = ["en", "es", "fr", "pt", "tw"]


def crc32(data):
    return zlib.crc32(data) & 0xFFFFFFFF


def manifest(rows):
    return "%d\n" % len(rows) + "".join("%s:%s:%d:%d\n" % r for r in rows)


def gfb(plain, mtime):
    """GFB1 header (32 bytes, little-endian) and the block: raw deflate when it is shorter."""
    c = zlib.compressobj(9, zlib.DEFLATED, -15)
    block = c.compress(plain) + c.flush()
    if len(block) >= len(plain):
        block = plain
    head = b"GFB1" + struct.pack("<HHiIqiI", 1, 0, len(plain), crc32(plain), mtime, len(block), crc32(block))
    return head + block


def reference_package(gamedir):
    head = bytearray(292)
    head[260:269] = b"PackVer01"
    os.makedirs(gamedir, exist_ok=True)
    with open(os.path.join(gamedir, "pkg.idx"), "wb") as f:
        f.write(bytes(head))
    with open(os.path.join(gamedir, "pkg.sp"), "w") as f:
        f.write("pkg001.pkg 0\n")
    open(os.path.join(gamedir, "pkg001.pkg"), "wb").close()


def main():
    ap = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    ap.add_argument("files")
    ap.add_argument("out")
    ap.add_argument("--port", type=int, required=True, help="port the channel is served on (for the URLs in launcher.json)")
    ap.add_argument("--root", default="live")
    ap.add_argument("--version", help="default: derived from the files' CRCs")
    ap.add_argument("--packed", action="append", default=[], help="path prefix whose files go inside the package")
    ap.add_argument("--seed-package", metavar="GAMEDIR")
    ap.add_argument("--game-server", default="127.0.0.1,6543")
    ap.add_argument("--min-version", default="0.0.0")
    ap.add_argument("--maintenance", action="store_true")
    a = ap.parse_args()

    files = []
    for dirpath, _, names in os.walk(a.files):
        for n in sorted(names):
            full = os.path.join(dirpath, n)
            rel = os.path.relpath(full, a.files).replace(os.sep, "/")
            with open(full, "rb") as f:
                data = f.read()
            files.append((rel, data, int(os.path.getmtime(full))))
    files.sort()
    packed_prefixes = [p.strip("/").lower() + "/" for p in a.packed]
    is_packed = lambda rel: any(rel.lower().startswith(p) for p in packed_prefixes)
    is_translate = lambda rel: rel.lower().startswith("data/translate")

    version = a.version or "v" + hashlib.sha1("".join("%s%d" % (r, crc32(d)) for r, d, _ in files).encode()).hexdigest()[:8]
    if os.path.isdir(a.out):
        shutil.rmtree(a.out)
    vdir = os.path.join(a.out, a.root, version)
    os.makedirs(vdir)
    os.makedirs(os.path.join(a.out, a.root, "CompressionGameData"))
    with open(os.path.join(a.out, a.root, "CompressionGameData", "version.txt"), "w") as f:
        f.write(version + "\n")

    loose, translate, packed = [], [], []
    for rel, data, mtime in files:
        row = ("\\" + rel.replace("/", "\\"), str(mtime), len(data), crc32(data))
        target = os.path.join(vdir, *rel.split("/"))
        os.makedirs(os.path.dirname(target), exist_ok=True)
        if is_packed(rel):
            packed.append(row)
            with open(target + ".gfb", "wb") as f:
                f.write(gfb(data, mtime))
            continue
        (translate if is_translate(rel) else loose).append(row)
        with open(target + ".bz2", "wb") as f:
            f.write(bz2.compress(data, 9))

    with open(os.path.join(vdir, "GameDataFileList.txt.bz2"), "wb") as f:
        f.write(bz2.compress(manifest(loose).encode("utf-8")))
    if translate:
        os.makedirs(os.path.join(vdir, "data", "Translate"), exist_ok=True)
        with open(os.path.join(vdir, "data", "Translate", "GameDataTranslateFileList.txt"), "w", encoding="utf-8") as f:
            f.write(manifest(translate))
    if packed:
        with open(os.path.join(vdir, "GameDataFileList_PKG.txt.bz2"), "wb") as f:
            f.write(bz2.compress(manifest(packed).encode("utf-8")))
        # The reference package is an empty one: its pkg.idx has no records after the header.
        with open(os.path.join(vdir, "pkg_idx.sig"), "w") as f:
            f.write("sha256=%s\nrecords=0\n" % hashlib.sha256(b"").hexdigest())
    if a.seed_package:
        reference_package(a.seed_package)

    base = "http://127.0.0.1:%d" % a.port
    config = {
        "schema": 1,
        "launcher": {"minVersion": a.min_version, "latestVersion": "0.0.0", "mandatory": False},
        "patch": {"mirrors": [base], "channels": {l: a.root for l in LANGS}, "manifestSig": False, "ignorePin": False},
        "game": {"exe": "GrandFantasia.exe", "server": a.game_server, "langIni": "GFFeatures.ini", "translateEnabled": True},
        "urls": {"news": base + "/news.json", "status": base + "/status.json", "web": "", "discord": "", "guide": "", "donate": ""},
        "ui": {"theme": "default", "remoteThemeUrl": None},
        "maintenance": {"active": a.maintenance, "message": {"en": "Servers under maintenance (stand-in)."}},
    }
    with open(os.path.join(a.out, "launcher.json"), "w") as f:
        json.dump(config, f, indent=1)
    with open(os.path.join(a.out, "news.json"), "w") as f:
        json.dump({"news": [
            {"tag": "update", "title": {"en": "Channel " + version, "es": "Canal " + version},
             "summary": {"en": "%d files published." % len(files), "es": "%d archivos publicados." % len(files)},
             "date": "2026-12-14"},
            {"tag": "event", "title": "Stand-in patch server", "summary": "Served from " + base, "date": "2026-12-01"}]}, f)
    with open(os.path.join(a.out, "status.json"), "w") as f:
        json.dump({"login": True, "online": 7, "zones": [True, True, False], "updated": "2026-12-14 12:00"}, f)
    print("channel %s/%s: %d loose, %d translate, %d packed -> %s (serve: python3 -m http.server %d --bind 127.0.0.1 --directory %s)"
          % (a.root, version, len(loose), len(translate), len(packed), a.out, a.port, a.out))


if __name__ == "__main__":
    sys.exit(main())
