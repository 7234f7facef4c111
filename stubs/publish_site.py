#!/usr/bin/env python3
"""Stand-in for the update servers' content: publishes a folder of game files as a site for
stubs/UpdateServer, in the formats the launcher reads (ParseFull, ParseIndex, ManifestRows,
ParseFullPackCatalog, FetchNews).

  publish_site.py SITE [--game DIR --version X.Y.Z] [--patch DIR --patch-version X.Y.Z]
                  [--packs] [--url URL] [--exe Atlantica.exe]

Without --game it publishes a sample game (a few text files, ServerIP.ndt and the --exe game
stand-in) at 1.0.0 and a sample patch 1.0.1 that adds a file and deletes one (nxdelete.txt).
SITE gets nx/hd/full.txt and files/ (the full install), manifest.txt (Verify files: the state
after the patch), index.txt and X.Y.Z/000, 001, ... (the patch zip in 8 MiB parts), with
--packs nx/hd/fullpacks/X.Y.Z/ (the packed full install), and at its root launcher_news.txt,
launcher_status.txt and launcher_mirrors.txt. A patch may add or delete files but not change one
that full.txt lists: files/ holds a single copy of each path.
"""
import argparse, datetime, hashlib, io, os, shutil, sys, tempfile, zipfile

PART = 8 * 1024 * 1024  # CrashMaxBody


def sha(data, algo="sha1"):
    return hashlib.new(algo, data).hexdigest().upper()


def read_tree(folder):
    files = {}
    for base, _, names in os.walk(folder):
        for n in names:
            p = os.path.join(base, n)
            files[os.path.relpath(p, folder).replace(os.sep, "/")] = open(p, "rb").read()
    return files


def write(path, data):
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, "wb") as f:
        f.write(data.encode("utf-8") if isinstance(data, str) else data)


def rows(files):
    return "".join("%s\t%d\t%s\n" % (sha(d), len(d), p) for p, d in sorted(files.items()))


def sample(folder, exe):
    base, patch = os.path.join(folder, "base"), os.path.join(folder, "patch")
    write(os.path.join(base, "readme.txt"), "Sample game for the launcher's stand-ins.\n")
    write(os.path.join(base, "Data", "items.txt"), "sword\nshield\n")
    write(os.path.join(base, "Data", "old_map.txt"), "map removed by 1.0.1\n")
    write(os.path.join(base, "ServerIP.ndt"), "\ufeffServerDNS1\r\ngame.gameportal.example game.gameportal.example 10000\r\n<End>\r\n".encode("utf-16-le"))
    shutil.copy(exe, os.path.join(base, "Atlantica.exe"))
    write(os.path.join(patch, "Data", "new_map.txt"), "map added by 1.0.1\n")
    write(os.path.join(patch, "nxdelete.txt"), "# files gone in 1.0.1\nData/old_map.txt\n")
    return base, patch


def publish(site, game, version, patch, patch_version, packs, url):
    nx = os.path.join(site, "nx", "hd")
    files = read_tree(game)
    write(os.path.join(nx, "full.txt"), "# version %s\n" % version + rows(files))
    for p, d in files.items():
        write(os.path.join(nx, "files", p), d)
    if packs:
        out = os.path.join(nx, "fullpacks", version)
        buf = io.BytesIO()
        with zipfile.ZipFile(buf, "w", zipfile.ZIP_DEFLATED) as z:
            for d in files.values():
                if sha(d) not in z.namelist():
                    z.writestr(sha(d), d)
        write(os.path.join(out, "0001.zip"), buf.getvalue())
        catalog = "NXFULLPACK1\t%s\nP\t0001.zip\t%d\t%s\n" % (version, len(buf.getvalue()), sha(buf.getvalue(), "sha256"))
        catalog += "".join("F\t%s\t0001.zip\n" % h for h in sorted({sha(d) for d in files.values()}))
        write(os.path.join(out, "index.txt"), catalog)
    index = ""
    if patch:
        changed = read_tree(patch)
        buf = io.BytesIO()
        with zipfile.ZipFile(buf, "w", zipfile.ZIP_DEFLATED) as z:
            for p, d in sorted(changed.items()):
                z.writestr(p, d)
        data = buf.getvalue()
        parts = (len(data) - 1) // PART + 1
        for i in range(parts):
            write(os.path.join(nx, patch_version, "%03d" % i), data[i * PART:(i + 1) * PART])
        index = "patch\t%s\t%d\t%d\t%s\n" % (patch_version, parts, len(data), sha(data))
        gone = changed.pop("nxdelete.txt", b"").decode("utf-8").splitlines()
        for p in gone:
            files.pop(p.strip(), None)
        for p, d in changed.items():
            if p in files and files[p] != d:
                sys.exit("publish_site: the patch changes %s, which full.txt lists" % p)
            files[p] = d
            write(os.path.join(nx, "files", p), d)
    write(os.path.join(nx, "index.txt"), index)
    write(os.path.join(nx, "manifest.txt"), rows(files))
    now = datetime.datetime.utcnow().strftime("%Y-%m-%d %H:%M UTC")
    write(os.path.join(site, "launcher_news.txt"),
          "https://gameportal.example/news/1\tServer is live\tThe sample server answers on this machine.\t"
          "Сервер открыт\tПробный сервер отвечает на этой машине.\tServidor abierto\tEl servidor de prueba responde en esta máquina.\n"
          "\tPatch %s\tA new map arrives and an old one leaves.\t\t\t\t\n" % (patch_version or version))
    write(os.path.join(site, "launcher_status.txt"), "up\t42\t%s\n" % now)
    write(os.path.join(site, "launcher_mirrors.txt"), "# mirrors of this site\n" + (url + "\n" if url else "") + "host 127.0.0.1\n")


def main():
    a = argparse.ArgumentParser()
    a.add_argument("site")
    a.add_argument("--game")
    a.add_argument("--version", default="1.0.0")
    a.add_argument("--patch")
    a.add_argument("--patch-version")
    a.add_argument("--packs", action="store_true")
    a.add_argument("--url")
    a.add_argument("--exe")
    o = a.parse_args()
    if not o.game:
        o.game, o.patch = sample(tempfile.mkdtemp(prefix="nxsample"), o.exe)
        o.patch_version = o.patch_version or "1.0.1"
    publish(o.site, o.game, o.version, o.patch, o.patch_version, o.packs, o.url)


if __name__ == "__main__":
    main()
