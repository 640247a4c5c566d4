#!/usr/bin/env python3
"""Stand-in for the patch server, a static file host: serves a folder (default stubs/out/www) over
HTTPS on 127.0.0.1:443 with the certificate from setup.sh, so that
https://patch.example/yacha/... is that folder's yacha/..."""
import functools, http.server, os, ssl, sys

out = os.path.join(os.path.dirname(os.path.abspath(__file__)), "out")
root = sys.argv[1] if len(sys.argv) > 1 else os.path.join(out, "www")
ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
ctx.load_cert_chain(os.path.join(out, "server.crt"), os.path.join(out, "server.key"))
handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=root)
server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), handler)
server.socket = ctx.wrap_socket(server.socket, server_side=True)
server.serve_forever()
