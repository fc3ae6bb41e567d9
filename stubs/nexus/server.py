#!/usr/bin/env python3
# Stand-in for the Nexus subscription server, which can't be had here: it serves over HTTPS on
# localhost the files of a folder, so a subscription document saved as FOLDER/json/<token> is
# answered at /json/<token>, and a token it doesn't hold gets 404.
# Usage: server.py [PORT] [FOLDER]; PORT defaults to 8443, FOLDER to the root/ folder beside this file.
# It makes a self-signed certificate for localhost when missing and lets Mono trust it (cert-sync); its
# name is made unique, since Mono looks a trusted certificate up by name and an older one would be found.
import functools, http.server, os, ssl, subprocess, sys

here = os.path.dirname(os.path.abspath(__file__))
port = int(sys.argv[1]) if len(sys.argv) > 1 else 8443
folder = sys.argv[2] if len(sys.argv) > 2 else os.path.join(here, 'root')
cert, key = os.path.join(here, 'cert.pem'), os.path.join(here, 'key.pem')
if not os.path.exists(cert):
    subprocess.run(['openssl', 'req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-days', '3650', '-subj', '/CN=localhost/OU=' + os.urandom(8).hex(),
                    '-addext', 'subjectAltName=DNS:localhost', '-keyout', key, '-out', cert], check=True, capture_output=True)
subprocess.run(['cert-sync', '--quiet', '--user', cert], check=True, capture_output=True)
server = http.server.ThreadingHTTPServer(('localhost', port), functools.partial(http.server.SimpleHTTPRequestHandler, directory=folder))
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)
server.socket = context.wrap_socket(server.socket, server_side=True)
print(f'Nexus stand-in at https://localhost:{port}/json/<token>, serving {folder}', flush=True)
server.serve_forever()
