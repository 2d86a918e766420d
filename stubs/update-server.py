#!/usr/bin/env python3
"""Stand-in for the DORTETO update server (outside code, not part of the launcher).

Builds the manifest from the files of a release folder (their SHA-256, sizes and '/' paths), signs
its exact bytes with RSA PKCS#1 v1.5 over SHA-256, and serves on 127.0.0.1: manifest.txt (any query
string), signatures/<SHA-256 of the manifest>.sig and files/<SHA-256>; 404 for anything else.
Usage: update-server.py RELEASE_DIR PORT [PRIVATE_KEY_XML]"""
import base64, hashlib, http.server, os, sys, xml.etree.ElementTree as ET

release, port = sys.argv[1], int(sys.argv[2])
key_file = sys.argv[3] if len(sys.argv) > 3 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "update-private.xml")
SHA256_INFO = bytes.fromhex("3031300d060960864801650304020105000420")
signatures, files = {}, {}


def sign(data):
    key = ET.parse(key_file).getroot()
    n, d = (int.from_bytes(base64.b64decode(key.find(name).text), "big") for name in ("Modulus", "D"))
    size = (n.bit_length() + 7) // 8
    digest = SHA256_INFO + hashlib.sha256(data).digest()
    block = b"\x00\x01" + b"\xff" * (size - len(digest) - 3) + b"\x00" + digest
    return pow(int.from_bytes(block, "big"), d, n).to_bytes(size, "big")


def manifest():
    lines = ["DORTETO-UPDATES-1", "Release " + os.path.basename(os.path.abspath(release))]
    for folder, _, names in sorted(os.walk(release)):
        for name in sorted(names):
            path = os.path.join(folder, name)
            with open(path, "rb") as f:
                sha = hashlib.sha256(f.read()).hexdigest()
            files[sha] = path
            lines.append("%s\t%d\t%s" % (sha, os.path.getsize(path), os.path.relpath(path, release).replace(os.sep, "/")))
    data = ("\n".join(lines) + "\n").encode()
    signatures[hashlib.sha256(data).hexdigest()] = sign(data)
    return data


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        path = self.path.split("?")[0].lstrip("/")
        body = None
        if path == "manifest.txt":
            body = manifest()
        elif path.startswith("signatures/") and path.endswith(".sig"):
            body = signatures.get(path[len("signatures/"):-len(".sig")])
        elif path.startswith("files/") and path[len("files/"):] in files:
            with open(files[path[len("files/"):]], "rb") as f:
                body = f.read()
        if body is None:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


http.server.ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
