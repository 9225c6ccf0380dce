"""Downloads one pinned asset for the installer.

python -I -B download_assets.py FOLDER --one, with one JSON asset (name, url, sha256, size) on
stdin. Writes url to FOLDER/name and prints "received total" lines. A partial file that is
already there is resumed with a Range request when the server answers 206, and started over when
it answers 200. Exit 0 when done; otherwise a last stderr line that says why, and exit 1.
The installer checks the digest afterwards.
"""
import json, os, sys, urllib.error, urllib.request

CHUNK = 1 << 20


def download(folder, asset):
    name, url, size = asset["name"], asset["url"], int(asset.get("size") or 0)
    if not name or os.path.basename(name) != name:
        raise ValueError("bad asset name: %r" % name)
    destination = os.path.join(folder, name)
    have = os.path.getsize(destination) if os.path.isfile(destination) else 0
    if size > 0 and have >= size:
        have = 0
    request = urllib.request.Request(url, headers={"Range": "bytes=%d-" % have} if have else {})
    try:
        response = urllib.request.urlopen(request, timeout=60)
    except urllib.error.HTTPError as error:
        if error.code != 416 or not have:
            raise
        # The kept part does not fit the file on the server: start over.
        response, have = urllib.request.urlopen(url, timeout=60), 0
    with response:
        if response.status != 206:
            have = 0
        length = response.headers.get("Content-Length")
        total = have + int(length) if length else size
        with open(destination, "ab" if have else "wb") as output:
            received = have
            print(received, total, flush=True)
            while True:
                block = response.read(CHUNK)
                if not block:
                    break
                output.write(block)
                received += len(block)
                print(received, total, flush=True)
    if length and received != total:
        raise IOError("connection closed after %d of %d bytes" % (received, total))


def main(argv):
    if len(argv) != 3 or argv[2] != "--one":
        print("usage: download_assets.py FOLDER --one < asset.json", file=sys.stderr)
        return 2
    asset = {}
    try:
        asset = json.loads(sys.stdin.buffer.read().decode("utf-8"))
        download(argv[1], asset)
    except Exception as error:
        print("download failed: %s: %s" % (asset.get("url", "?"), error), file=sys.stderr)
        return 1
    return 0


if __name__ == "__main__":
    sys.exit(main(sys.argv))
