#!/usr/bin/env python3
"""Starts both stand-ins with demo data, prints what to run, and stops them on Ctrl+C.

    python3 stubs/demo.py [S3_PORT] [API_PORT]        (defaults 5000 and 5080)

- S3: moto's server (stubs/moto_server.py), with every bucket named in stubs/TorreVikApi/accounts.json,
  a few files in the file repositories and one backup set in the backup repository:
  PC-01/2024-05-01_120000.bli (a zip holding archive.idx) and PC-01/2024-05-01_120000/C.zip.
- TorreVik API: stubs/TorreVikApi with that accounts file.
"""
import io
import json
import os
import signal
import subprocess
import sys
import time
import urllib.request
import zipfile

HERE = os.path.dirname(os.path.abspath(__file__))
s3_port = sys.argv[1] if len(sys.argv) > 1 else "5000"
api_port = sys.argv[2] if len(sys.argv) > 2 else "5080"
s3 = "http://127.0.0.1:" + s3_port
api = "http://127.0.0.1:" + api_port


def wait_for(url):
    for _ in range(600):
        try:
            urllib.request.urlopen(url, timeout=2)
            return
        except OSError:
            time.sleep(0.2)
    sys.exit(url + " did not answer")


def put(path, body=b""):
    # moto takes unsigned requests, so plain HTTP is enough to load the demo data.
    urllib.request.urlopen(urllib.request.Request(
        s3 + path, data=body, method="PUT", headers={"Content-Type": "application/octet-stream"}))


def zipped(entries):
    buffer = io.BytesIO()
    with zipfile.ZipFile(buffer, "w") as z:
        for name, text in entries.items():
            z.writestr(name, text)
    return buffer.getvalue()


children = [
    subprocess.Popen([sys.executable, os.path.join(HERE, "moto_server.py"), s3_port], stderr=subprocess.DEVNULL),
    subprocess.Popen(["dotnet", "run", "--project", os.path.join(HERE, "TorreVikApi"), "--", "--urls", api],
                     stdout=subprocess.DEVNULL),
]


def stop(*_):
    for child in children:
        child.terminate()
    for child in children:
        child.wait()
    sys.exit(0)


signal.signal(signal.SIGTERM, stop)
signal.signal(signal.SIGINT, stop)
wait_for(s3)

with open(os.path.join(HERE, "TorreVikApi", "accounts.json")) as f:
    users = json.load(f)["users"]
repositories = {r["repo"]: r for u in users for r in u["repositories"]}
for bucket, repo in repositories.items():
    put("/" + bucket)
    if repo["repo_type"] == "SevenZip":
        source = "C:\\Users\\alice\\Documents\\"
        files = {"Documents/report.txt": "Quarterly report\n", "Documents/photos/readme.txt": "Holiday photos\n"}
        index = {
            "C:\\Users\\alice\\" + name.replace("/", "\\"): {
                "SizeOnDisk": len(text), "LastUpdate": "2024-04-30T18:00:00Z",
                "ContainedInArchive": "2024-05-01_120000/C.zip", "Source": source}
            for name, text in files.items()}
        put("/%s/PC-01/2024-05-01_120000.bli" % bucket, zipped({"archive.idx": json.dumps(index)}))
        put("/%s/PC-01/2024-05-01_120000/C.zip" % bucket, zipped(files))
    elif repo["repo_type"] != "Archive":
        put("/%s/welcome.txt" % bucket, b"Welcome to " + repo["repo_name"].encode() + b"\n")
        put("/%s/Projects/plan.txt" % bucket, b"1. Plan\n2. Do\n")

wait_for(api + "/api")
print(f"""
Stand-ins running: S3 at {s3}, TorreVik API at {api}/api
Users: {", ".join(u["username"] + " / " + u["password"] for u in users)}

In another terminal, from the project folder:
  export AWS_ENDPOINT_URL_S3={s3}
  export XDG_DATA_HOME=/tmp/dve-demo        # the agent's account and queue stay out of your home
  dotnet build ArchiveRecovery.slnx
  alias dve-agent=$PWD/Dve.Agent/bin/Debug/net10.0/dve-agent
  dve-agent login --username alice --password alice-pass --api-base {api}/api
  dve-agent status
  dve-agent run --url http://127.0.0.1:8480 --api-base {api}/api
  curl -X PROPFIND -H 'Depth: 1' http://127.0.0.1:8480/Team%20Files/
  dve-agent logout

Press Ctrl+C to stop the stand-ins.""", flush=True)
signal.pause()
