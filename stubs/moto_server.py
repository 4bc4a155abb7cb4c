#!/usr/bin/env python3
"""S3 stand-in: starts moto's S3 server (from this machine's Python) on 127.0.0.1.

    python3 stubs/moto_server.py PORT

Point the AWS SDK at it with AWS_ENDPOINT_URL_S3=http://127.0.0.1:PORT. moto accepts any access
key. Stops on SIGTERM or Ctrl+C.
"""
import signal
import sys

# moto's server imports flask_cors, which Debian's python3-flask-cors installs here; appended, not
# prepended, so Debian's older Flask does not shadow the one moto needs.
sys.path.append("/usr/lib/python3/dist-packages")

from moto.server import main  # noqa: E402

signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
port = sys.argv[1] if len(sys.argv) > 1 else "5000"
try:
    main(["-H", "127.0.0.1", "-p", port])
except KeyboardInterrupt:
    pass
