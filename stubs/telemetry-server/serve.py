#!/usr/bin/env python3
"""Stand-in for the telemetry endpoint api.telemetry.example/v1/event, written from its caller
TelemetryClient.SendAsync (003_AppAnimation2dCore/src/Core/Telemetry). Listens on 127.0.0.1.

Point the program at it with APPANIMATION2D_TELEMETRY_URL=http://127.0.0.1:<port>/v1/event.
Each POST body is appended to the log as one JSON line and answered 204. TelemetryClient sends
form-encoded fields, which are logged as a JSON object; a JSON body is logged as it is.
"""
import argparse
import http.server
import json
import threading
from pathlib import Path
from urllib.parse import parse_qsl


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=8766)
    parser.add_argument("--log", type=Path, default=Path("events.jsonl"))
    args = parser.parse_args()
    lock = threading.Lock()

    class Handler(http.server.BaseHTTPRequestHandler):
        def do_POST(self):
            if self.path.split("?")[0] != "/v1/event":
                self.send_error(404)
                return
            raw = self.rfile.read(int(self.headers.get("Content-Length") or 0)).decode("utf-8", "replace")
            kind = (self.headers.get("Content-Type") or "").split(";")[0].strip().lower()
            try:
                event = dict(parse_qsl(raw, keep_blank_values=True)) if kind == "application/x-www-form-urlencoded" \
                    else json.loads(raw)
            except ValueError:
                self.send_error(400, "body is neither form fields nor JSON")
                return
            with lock, args.log.open("a", encoding="utf-8") as log:
                log.write(json.dumps(event, ensure_ascii=False) + "\n")
            self.send_response(204)
            self.end_headers()

    server = http.server.ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print(f"logging events posted to http://127.0.0.1:{server.server_port}/v1/event in {args.log}", flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
