"""Stand-in for the studio's engine, desktop_engine.py, which is not in this repository and which no
registry serves. It does each action for real with the tools here, standard library only:

desktop_engine.py ACTION --data D --model M --scratch S --ffmpeg F --ffprobe P
One JSON object on stdin; one JSON object a line on stdout: progress, error or result.

- libraries: the surahs of data/arabic.json, the editions of data/translations/*.json, and whether
  the model files that model-source.json names are there.
- transcribe: no speech model; the voiced stretches between pauses (ffmpeg silencedetect) are
  matched in order to the surah's ayahs.
- subtitles, render: an SRT, or an MP4 made with ffmpeg with the captions burned in.
- import: translation files in the data's own format.
"""
import argparse, ctypes, glob, json, os, re, shutil, signal, subprocess, sys, tempfile


class Failure(Exception):
    pass


def send(kind, **fields):
    fields["type"] = kind
    sys.stdout.write(json.dumps(fields) + "\n")
    sys.stdout.flush()


def progress(percent, message):
    send("progress", progress=int(percent), message=message)


def load(path):
    with open(path, encoding="utf-8") as f:
        return json.load(f)


def translations(options):
    return sorted(glob.glob(os.path.join(options.data, "translations", "*.json")))


def all_ayahs(options):
    return [s["ayahs"] for s in load(os.path.join(options.data, "arabic.json"))["surahs"]]


def surah_ayahs(options, surah):
    surahs = all_ayahs(options)
    if not isinstance(surah, int) or not 1 <= surah <= len(surahs):
        raise Failure("السورة %s مش موجودة في المصحف." % surah)
    return surahs[surah - 1]


def libraries(options, request):
    surahs = [{"id": s["id"], "name": s["name"]} for s in load(os.path.join(options.data, "arabic.json"))["surahs"]]
    editions = []
    for path in translations(options):
        edition = load(path)
        editions.append({"id": edition["id"], "language": edition["language"], "name": edition["name"]})
    source = os.path.join(options.model, "model-source.json")
    ready = os.path.isfile(source) and all(os.path.isfile(os.path.join(options.model, name)) for name in load(source)["items"])
    return {"surahs": surahs, "editions": editions, "engine": {"ready": ready}}


def tie_to_parent():
    # A tool the engine starts is killed with it, so a cancel leaves nothing running.
    ctypes.CDLL(None).prctl(1, signal.SIGKILL)


def tool(path, *arguments, cwd=None):
    """Runs one of the runtime's tools; the stand-in .exe files run under mono."""
    command = (["mono", path] if path.lower().endswith(".exe") and os.name != "nt" else [path]) + list(arguments)
    return subprocess.Popen(command, stdin=subprocess.DEVNULL, stdout=subprocess.PIPE, stderr=subprocess.PIPE,
                            encoding="utf-8", errors="replace", cwd=cwd, preexec_fn=tie_to_parent)


def duration(options, media):
    process = tool(options.ffprobe, "-v", "error", "-show_entries", "format=duration", "-of", "json", media)
    out, _ = process.communicate()
    try:
        return float(json.loads(out)["format"]["duration"])
    except (ValueError, KeyError, TypeError):
        raise Failure("تعذّر قراءة الملف: %s" % os.path.basename(media))


def transcribe(options, request):
    audio = request.get("audioPath")
    surah = request.get("surah")
    ayahs = surah_ayahs(options, surah)
    progress(5, "جاري قراءة الصوت…")
    length = duration(options, audio)
    process = tool(options.ffmpeg, "-nostdin", "-hide_banner", "-i", audio, "-vn", "-af", "silencedetect=noise=-35dB:d=0.3", "-f", "null", "-")
    silences = []
    for line in process.stderr:
        found = re.search(r"silence_(start|end): (-?[\d.]+)", line)
        if not found:
            continue
        at = max(0.0, float(found.group(2)))
        if found.group(1) == "start":
            silences.append([at, length])
            progress(5 + 85 * min(at, length) / length, "جاري البحث عن الوقفات…")
        elif silences:
            silences[-1][1] = at
    if process.wait() != 0:
        raise Failure("تعذّر قراءة الصوت: %s" % os.path.basename(audio))
    stretches, position = [], 0.0
    for start, end in silences + [[length, length]]:
        if start - position >= 0.1:
            stretches.append((position, start))
        position = end
    rows = [{"surah": surah, "ayah": index + 1, "start": round(start, 3), "end": round(end, 3), "text": text}
            for index, ((start, end), text) in enumerate(zip(stretches, ayahs))]
    return {"rows": rows, "summary": {"matched": len(rows), "expected": len(ayahs), "needsReview": len(stretches) != len(ayahs)}}


def caption_texts(options, edition, rows):
    if edition == "arabic":
        ayahs = all_ayahs(options)
    else:
        path = os.path.join(options.data, "translations", "%s.json" % edition)
        if not isinstance(edition, str) or os.path.basename(path) != edition + ".json" or not os.path.isfile(path):
            raise Failure("الترجمة %s مش موجودة." % edition)
        ayahs = load(path)["ayahs"]
    return [ayahs[row["surah"] - 1][row["ayah"] - 1] for row in rows]


def stamp(seconds, digits, mark):
    """hh:mm:ss and a fraction of the given digits after mark: 00:00:01,200 for SRT, 00:00:01.20 for ASS."""
    parts = int(round(float(seconds) * 10 ** digits))
    whole, fraction = divmod(parts, 10 ** digits)
    return "%02d:%02d:%02d%s%0*d" % (whole // 3600, whole // 60 % 60, whole % 60, mark, digits, fraction)


def srt(options, edition, rows):
    cues = ["%d\n%s --> %s\n%s\n" % (index + 1, stamp(row["start"], 3, ","), stamp(row["end"], 3, ","), text)
            for index, (row, text) in enumerate(zip(rows, caption_texts(options, edition, rows)))]
    return "\n".join(cues)


def ass(options, edition, rows, width, height):
    """Captions for libass, sized in pixels of the video; its complex shaper joins the Arabic letters."""
    head = ("[Script Info]\nScriptType: v4.00+\nPlayResX: %d\nPlayResY: %d\nWrapStyle: 0\n\n[V4+ Styles]\n"
            "Format: Name, Fontname, Fontsize, PrimaryColour, OutlineColour, BorderStyle, Outline, Alignment, MarginL, MarginR, MarginV\n"
            "Style: Default,%s,%d,&H00FFFFFF,&H00000000,1,3,2,80,80,%d\n\n[Events]\n"
            "Format: Layer, Start, End, Style, Text\n"
            # Amiri Quran's line is tall for its marks above and below, so its letters need a larger size.
            % ((width, height) + (("Amiri Quran", min(width, height) // 5) if edition == "arabic" else ("DejaVu Sans", min(width, height) // 16)) + (height // 8,)))
    return head + "".join("Dialogue: 0,%s,%s,Default,%s\n" % (stamp(row["start"], 2, "."), stamp(row["end"], 2, "."), re.sub(r"[{}\\]", "", text).replace("\n", "\\N"))
                          for row, text in zip(rows, caption_texts(options, edition, rows)))


def sidecar(request):
    rows = request["rows"]
    with open(os.path.splitext(request["destination"])[0] + ".source.json", "w", encoding="utf-8") as f:
        json.dump({"edition": request["edition"], "surah": rows[0]["surah"] if rows else None, "ayahs": [row["ayah"] for row in rows],
                   "audio": os.path.basename(request.get("audioPath") or "")}, f, ensure_ascii=False)


def subtitles(options, request):
    with open(request["destination"], "w", encoding="utf-8", newline="\n") as f:
        f.write(srt(options, request["edition"], request["rows"]))
    sidecar(request)
    return {"path": request["destination"]}


def render(options, request):
    width, height = (1920, 1080) if request.get("aspect") == "16:9" else (1080, 1920)
    audio, background = request["audioPath"], request.get("backgroundPath")
    length = duration(options, audio)
    work = tempfile.mkdtemp(dir=options.scratch)
    try:
        with open(os.path.join(work, "captions.ass"), "w", encoding="utf-8") as f:
            f.write(ass(options, request["edition"], request["rows"], width, height))
        shutil.copy(os.path.join(options.data, "Hafs_20.ttf"), work)
        if not background:
            source = ["-f", "lavfi", "-i", "color=c=0x081528:s=%dx%d:r=30" % (width, height)]
        elif os.path.splitext(background)[1].lower() in (".png", ".jpg", ".jpeg", ".webp", ".bmp"):
            source = ["-loop", "1", "-framerate", "30", "-i", background]
        else:
            source = ["-stream_loop", "-1", "-i", background]
        video = ("[0:v]scale=%d:%d:force_original_aspect_ratio=increase,crop=%d:%d,setsar=1,fps=30,"
                 "ass=captions.ass:fontsdir=.:shaping=complex[v]" % (width, height, width, height))
        output = os.path.join(work, "render.mp4")
        process = tool(options.ffmpeg, "-nostdin", "-hide_banner", "-loglevel", "error", "-y", *source, "-i", audio,
                       "-filter_complex", video, "-map", "[v]", "-map", "1:a:0", "-t", "%.3f" % length,
                       "-c:v", "libx264", "-preset", "veryfast", "-pix_fmt", "yuv420p", "-c:a", "aac", "-b:a", "160k",
                       "-movflags", "+faststart", "-progress", "pipe:1", "-nostats", output, cwd=work)
        for line in process.stdout:
            if line.startswith("out_time_us="):
                try:
                    progress(min(99, int(line.split("=")[1]) / 10000.0 / length), "جاري تصدير الفيديو…")
                except ValueError:
                    pass
        errors = process.stderr.read()
        if process.wait() != 0:
            raise Failure("ffmpeg ما قدرش يصدّر الفيديو: " + errors.strip()[-300:])
        shutil.move(output, request["destination"])
    finally:
        shutil.rmtree(work, ignore_errors=True)
    sidecar(request)
    return {"path": request["destination"]}


def import_translations(options, request):
    counts = [len(ayahs) for ayahs in all_ayahs(options)]
    added, skipped, errors = [], [], []
    for path in request.get("paths") or []:
        name = os.path.basename(path)
        try:
            edition = load(path)
            fields = [edition.get(key) for key in ("id", "language", "name")] if isinstance(edition, dict) else [None]
            if not all(isinstance(value, str) and value.strip() for value in fields):
                raise Failure("لازم يكون فيه id و language و name.")
            identifier = edition["id"]
            if identifier == "arabic" or not re.match(r"^[A-Za-z0-9][A-Za-z0-9_.-]*$", identifier):
                raise Failure("الـ id مش صالح: %s" % identifier)
            ayahs = edition.get("ayahs")
            if not isinstance(ayahs, list) or [len(s) if isinstance(s, list) else -1 for s in ayahs] != counts \
                    or not all(isinstance(text, str) for s in ayahs for text in s):
                raise Failure("عدد السور أو الآيات مش مطابق للمصحف.")
            target = os.path.join(options.data, "translations", identifier + ".json")
            if os.path.exists(target):
                skipped.append("%s: الترجمة %s موجودة بالفعل." % (name, identifier))
                continue
            with open(target, "w", encoding="utf-8") as f:
                json.dump({"id": identifier, "language": edition["language"], "name": edition["name"], "ayahs": ayahs}, f, ensure_ascii=False)
            added.append("%s · %s" % (edition["language"], edition["name"]))
        except (OSError, ValueError, Failure) as error:
            errors.append("%s: %s" % (name, error))
    return {"added": added, "skipped": skipped, "errors": errors}


ACTIONS = {"libraries": libraries, "transcribe": transcribe, "subtitles": subtitles, "render": render, "import": import_translations}


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("action", choices=sorted(ACTIONS))
    for name in ("data", "model", "scratch", "ffmpeg", "ffprobe"):
        parser.add_argument("--" + name, required=True)
    options = parser.parse_args()
    for name in ("data", "model", "scratch", "ffmpeg", "ffprobe"):
        setattr(options, name, os.path.abspath(getattr(options, name)))
    try:
        request = json.loads(sys.stdin.buffer.read().decode("utf-8") or "{}")
        send("result", data=ACTIONS[options.action](options, request))
    except Failure as error:
        send("error", message=str(error))
        return 1
    except Exception as error:
        send("error", message="%s: %s" % (type(error).__name__, error))
        return 1
    return 0


if __name__ == "__main__":
    sys.exit(main())
