#!/usr/bin/env python3
"""Stand-in for the update server descargas.vendor.example, written from its caller UpdateClient.FetchAsync
(003_AppAnimation2dCore/src/AppAnimation2d.Core/Update). Serves one manifest file at /latest.json on 127.0.0.1.

Point the program at it with APPANIMATION2D_UPDATE_URL=http://127.0.0.1:<port>/latest.json.
The file is read on every request, so it can be edited while the server runs.
Installers are not served: UpdateClient downloads only over https from the vendor host.
The sha256 values in latest.json are well-formed but match no real installer (none exists here).
"""
import argparse
import http.server
from pathlib import Path


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=8765)
    parser.add_argument("--manifest", type=Path, default=Path(__file__).with_name("latest.json"))
    args = parser.parse_args()

    class Handler(http.server.BaseHTTPRequestHandler):
        def do_GET(self):
            self.answer(body=True)

        def do_HEAD(self):
            self.answer(body=False)

        def answer(self, body):
            if self.path.split("?")[0] != "/latest.json":
                self.send_error(404)
                return
            try:
                data = args.manifest.read_bytes()
            except OSError:
                self.send_error(404, "manifest file not found")
                return
            self.send_response(200)
            self.send_header("Content-Type", "application/json")
            self.send_header("Content-Length", str(len(data)))
            self.end_headers()
            if body:
                self.wfile.write(data)

    server = http.server.ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print(f"serving {args.manifest} at http://127.0.0.1:{server.server_port}/latest.json", flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
