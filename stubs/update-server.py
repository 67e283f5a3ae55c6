#!/usr/bin/env python3
# Stand-in for update.fengchao.example, the update server that can't be had here (not the real service).
# From an app folder (holding 闪信 · 蜂巢.exe and resources/app.asar) and a version, it makes the package, a zip
# whose entries all lie under 闪信 · 蜂巢-vVERSION/, and latest.json {version, url, sha256, bytes} computed from it,
# and serves both under /fengchao/, honouring Range (206) so that a broken download resumes.
#   python3 stubs/update-server.py APP_DIR VERSION [--port N] [--rate KIB_PER_S]
#       http on 127.0.0.1 (port 0: any free one); prints the manifest URL for /manifest:URL
#   python3 stubs/update-server.py APP_DIR VERSION --cert CERT.pem --key KEY.pem
#       https on 127.0.0.1:443 as update.fengchao.example, the installer's default manifest
import argparse, hashlib, http.server, io, json, os, ssl, time, zipfile

NAME = "闪信 · 蜂巢"
HOST = "update.fengchao.example"

parser = argparse.ArgumentParser()
parser.add_argument("app")
parser.add_argument("version")
parser.add_argument("--port", type=int, default=0)
parser.add_argument("--rate", type=int, default=0, help="KiB/s for the package, 0 for no limit")
parser.add_argument("--cert")
parser.add_argument("--key")
args = parser.parse_args()

buffer = io.BytesIO()
with zipfile.ZipFile(buffer, "w", zipfile.ZIP_DEFLATED) as archive:
    for folder, _, names in os.walk(args.app):
        for name in names:
            path = os.path.join(folder, name)
            relative = os.path.relpath(path, args.app).replace(os.sep, "/")
            archive.write(path, "%s-v%s/%s" % (NAME, args.version, relative))
package = buffer.getvalue()

server = http.server.ThreadingHTTPServer(("127.0.0.1", 443 if args.cert else args.port), None)
base = "https://%s/fengchao/" % HOST if args.cert else "http://127.0.0.1:%d/fengchao/" % server.server_address[1]
zip_name = "fengchao-%s.zip" % args.version
manifest = json.dumps({"version": args.version, "url": base + zip_name,
                       "sha256": hashlib.sha256(package).hexdigest(), "bytes": len(package)}).encode()
files = {"/fengchao/latest.json": manifest, "/fengchao/" + zip_name: package}


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        body = files.get(self.path)
        if body is None:
            return self.send_error(404)
        wanted = self.headers.get("Range", "")
        start = int(wanted[6:].split("-")[0]) if wanted.startswith("bytes=") else 0
        if start >= len(body):
            return self.send_error(416)
        self.send_response(206 if start else 200)
        if start:
            self.send_header("Content-Range", "bytes %d-%d/%d" % (start, len(body) - 1, len(body)))
        self.send_header("Content-Length", str(len(body) - start))
        self.end_headers()
        step = 65536
        try:
            for offset in range(start, len(body), step):
                self.wfile.write(body[offset:offset + step])
                if args.rate and body is package:
                    time.sleep(step / 1024 / args.rate)
        except OSError:
            print("download broken off by the client", flush=True)

    def log_message(self, format, *values):
        print("%s %s" % (format % values, self.headers.get("Range", "")), flush=True)


server.RequestHandlerClass = Handler
if args.cert:
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(args.cert, args.key)
    server.socket = context.wrap_socket(server.socket, server_side=True)
print("manifest: " + base + "latest.json", flush=True)
server.serve_forever()
