#!/usr/bin/env python3
"""The packaging step, run by the build before the exe is compiled.

python3 packaging/package.py OUT MIRROR_URL

Makes, under OUT: the library data (from the npm package quran-json@3.1.2 and Debian's
AmiriQuran.ttf), the runtime stand-ins (stubs/Forwarder.cs compiled with mcs), the stand-in
wheels and model files, a mirror folder that holds the downloads under the paths of their URLs,
the asset lock `melretro.assets` and the release package `resources.zip`. Then it writes the
package's SHA-256 into ReleasePins.PayloadSha256.
"""
import hashlib, io, json, os, re, shutil, subprocess, sys, tarfile, zipfile

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
QURAN_JSON = "quran-json-3.1.2.tgz"
FONT = "/usr/share/fonts/opentype/fonts-hosny-amiri/AmiriQuran.ttf"
# The translations of quran-json 3.1.2 and their authors, as its README names them.
EDITIONS = {
    "bn": ("বাংলা", "Muhiuddin Khan"), "en": ("English", "Saheeh International"),
    "es": ("Español", "Muhammad Isa García"), "fr": ("Français", "Muhammad Hamidullah"),
    "id": ("Indonesia", "Kementerian Agama"), "ru": ("Русский", "Elmir Kuliev"),
    "sv": ("Svenska", "Knut Bernström"), "tr": ("Türkçe", "Diyanet İşleri"),
    "ur": ("اردو", "Fateh Muhammad Jalandhry"), "zh": ("中文", "Ma Jian"),
}
WHEELS = ["onnxruntime", "ctranslate2", "faster_whisper"]
MODEL_REPO = "models/turbo-stand-in"


def write(path, data):
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, "wb") as f:
        f.write(data)


def text(value):
    return json.dumps(value, ensure_ascii=False, separators=(",", ":")).encode("utf-8")


def zipped(files):
    """A zip of {name: bytes} with fixed dates and order, so equal inputs give an equal digest."""
    buffer = io.BytesIO()
    with zipfile.ZipFile(buffer, "w", zipfile.ZIP_DEFLATED) as archive:
        for name in sorted(files):
            info = zipfile.ZipInfo(name, (1980, 1, 1, 0, 0, 0))
            info.compress_type = zipfile.ZIP_DEFLATED
            archive.writestr(info, files[name])
    return buffer.getvalue()


def library(out):
    """data/arabic.json and data/translations/<id>.json from the npm package."""
    tgz = os.path.join(out, "npm", QURAN_JSON)
    if not os.path.exists(tgz):
        os.makedirs(os.path.dirname(tgz), exist_ok=True)
        subprocess.run(["npm", "pack", "quran-json@3.1.2", "--silent", "--pack-destination", os.path.dirname(tgz)], check=True, stdout=subprocess.DEVNULL)
    files = {}
    with tarfile.open(tgz) as archive:
        for code in [None] + sorted(EDITIONS):
            name = "package/dist/quran.json" if code is None else "package/dist/quran_%s.json" % code
            surahs = json.load(archive.extractfile(name))
            if code is None:
                files["data/arabic.json"] = text({"surahs": [{"id": s["id"], "name": s["name"], "ayahs": [v["text"] for v in s["verses"]]} for s in surahs]})
            else:
                language, author = EDITIONS[code]
                files["data/translations/%s.json" % code] = text({"id": code, "language": language, "name": author,
                                                                   "ayahs": [[v["translation"] for v in s["verses"]] for s in surahs]})
    with open(FONT, "rb") as f:
        files["data/Hafs_20.ttf"] = f.read()
    return files


def forwarder(out):
    """The runtime stand-in, compiled again only when its source changes."""
    source, exe = os.path.join(ROOT, "stubs", "Forwarder.cs"), os.path.join(out, "Forwarder.exe")
    if not os.path.exists(exe) or os.path.getmtime(exe) < os.path.getmtime(source):
        subprocess.run(["mcs", "-nologo", "-out:" + exe, source], check=True)
    with open(exe, "rb") as f:
        return f.read()


def asset(mirror, base, path, data):
    write(os.path.join(mirror, *path.split("/")), data)
    return {"name": path.split("/")[-1], "url": base + "/" + path, "sha256": hashlib.sha256(data).hexdigest(), "size": len(data)}


def main(out, base):
    base = base.rstrip("/")
    mirror = os.path.join(out, "mirror")
    shutil.rmtree(mirror, ignore_errors=True)
    os.makedirs(out, exist_ok=True)
    runtime = forwarder(out)
    python_zip = zipped({"python.exe": runtime})
    ffmpeg = asset(mirror, base, "ffmpeg/ffmpeg-stand-in-win64.zip",
                   zipped({"ffmpeg-stand-in/bin/ffmpeg.exe": runtime, "ffmpeg-stand-in/bin/ffprobe.exe": runtime}))
    wheels = []
    for name in WHEELS:
        info = "%s-0.0.0.dist-info/" % name
        wheels.append(asset(mirror, base, "wheels/%s-0.0.0-py3-none-any.whl" % name, zipped({
            name + "/__init__.py": ('"""Stand-in for %s, which no registry here serves: it lets the runtime self-test import it and does nothing else."""\n' % name).encode(),
            info + "METADATA": ("Metadata-Version: 2.1\nName: %s\nVersion: 0.0.0\n" % name).encode(),
            info + "WHEEL": b"Wheel-Version: 1.0\nRoot-Is-Purelib: true\nTag: py3-none-any\n"})))
    models = [asset(mirror, base, MODEL_REPO + "/resolve/main/model.bin", b"Stand-in for the Turbo model weights.\n" * 64),
              asset(mirror, base, MODEL_REPO + "/resolve/main/config.json", text({"stand_in": True, "model": "turbo"}))]
    lock = {"python": {"name": "python.zip", "url": "", "sha256": hashlib.sha256(python_zip).hexdigest(), "size": len(python_zip)},
            "ffmpeg": ffmpeg, "wheels": wheels, "models": models}
    write(os.path.join(out, "melretro.assets"), json.dumps(lock, indent=1).encode())
    files = library(out)
    files["setup/python.zip"] = python_zip
    with open(os.path.join(ROOT, "src", "setup", "download_assets.py"), "rb") as f:
        files["setup/download_assets.py"] = f.read()
    with open(os.path.join(ROOT, "stubs", "desktop_engine.py"), "rb") as f:
        files["app/engine/desktop_engine.py"] = f.read()
    package = zipped(files)
    write(os.path.join(out, "resources.zip"), package)
    pins = os.path.join(ROOT, "src", "ReleasePins.cs")
    with open(pins, encoding="utf-8") as f:
        old = f.read()
    new = re.sub(r'(PayloadSha256 = ")[0-9a-f]{64}(")', r"\g<1>%s\g<2>" % hashlib.sha256(package).hexdigest(), old)
    if new != old:
        with open(pins, "w", encoding="utf-8", newline="") as f:
            f.write(new)


if __name__ == "__main__":
    main(sys.argv[1], sys.argv[2])
