#!/usr/bin/env python3
# Stand-in for the game portal: the news feed, the signed base client package and the signed
# follow-up updates, served over HTTPS (TLS 1.2) on 127.0.0.1.
# Usage: portal.py CLIENT_FOLDER NEWS_FILE VERSION PORT
# Publishes the folder as it stands at the start; update files are read from it when asked for.
import base64, hashlib, http.server, io, json, os, ssl, subprocess, sys, urllib.parse, zipfile

here = os.path.dirname(os.path.abspath(__file__))
folder, news, version, port = sys.argv[1], sys.argv[2], int(sys.argv[3]), int(sys.argv[4])


def sign(data):
    key = os.path.join(here, "signing.key")
    return base64.b64encode(subprocess.run(["openssl", "dgst", "-sha256", "-sign", key], input=data, capture_output=True, check=True).stdout)


files = sorted(os.path.relpath(os.path.join(d, n), folder).replace(os.sep, "/") for d, _, names in os.walk(folder) for n in names)
entries, archive = [], io.BytesIO()
with zipfile.ZipFile(archive, "w", zipfile.ZIP_DEFLATED) as z:
    for name in files:
        data = open(os.path.join(folder, name), "rb").read()
        z.writestr(name, data)
        entries.append({"Path": name, "Size": len(data), "Sha256": hashlib.sha256(data).hexdigest()})
archive = archive.getvalue()
base = json.dumps({"Version": version, "Size": len(archive), "Sha256": hashlib.sha256(archive).hexdigest(), "Url": "client.zip",
                   "UnpackedSize": sum(e["Size"] for e in entries), "FileCount": len(entries)}).encode()
update = json.dumps({"Version": version, "News": "Client-Version %d ist veröffentlicht." % version, "Files": entries}).encode()
routes = {"/launcher-news.php": open(news, "rb").read(), "/bootstrap/manifest.json": base, "/bootstrap/manifest.json.sig": sign(base),
          "/bootstrap/client.zip": archive, "/update/manifest.json": update, "/update/manifest.json.sig": sign(update)}


class Portal(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        path = urllib.parse.unquote(self.path)
        body = routes.get(path)
        if body is None and path.startswith("/update/") and path[len("/update/"):] in files:
            body = open(os.path.join(folder, path[len("/update/"):]), "rb").read()
        self.send_response(404 if body is None else 200)
        self.send_header("Content-Length", str(len(body or b"")))
        self.end_headers()
        self.wfile.write(body or b"")


server = http.server.ThreadingHTTPServer(("127.0.0.1", port), Portal)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.maximum_version = ssl.TLSVersion.TLSv1_2
context.load_cert_chain(os.path.join(here, "portal.crt"), os.path.join(here, "portal.key"))
server.socket = context.wrap_socket(server.socket, server_side=True)
print("portal ready on port %d" % port, flush=True)
server.serve_forever()
