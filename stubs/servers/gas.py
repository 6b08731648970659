#!/usr/bin/env python3
"""Stand-in for GAS, the HTTP proxy in front of GAM (gam:8080), answering GAM's endpoints itself.

Clients send proxy requests with absolute URIs for the GAM host; any other host gets 502.
  POST /gam/rest/versions   {"components": [{"id", "version"}]}: the posted versions are compared with
                            the catalogue, a folder of package files named <component id>-<version>.<ext>;
                            for each posted component the newest newer file is listed with its path.
  GET  /gam/packages/<file> the catalogue file.
  POST /gam/rest/heartbeat  {"version", "status"} with the health given by --health.
  POST /gam/rest/feedback   the body is appended to the --feedback file.
Each request is logged on stderr.
"""
import argparse
import json
import os
import re
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote, urlsplit

API_VERSION = '2016-11-30'
PACKAGES = '/gam/packages/'


def version_key(version):
    return tuple(int(n) for n in re.findall(r'\d+', version))


def catalogue(folder):
    """(component id, version, file name) of each package file in the folder."""
    for name in sorted(os.listdir(folder)):
        stem = os.path.splitext(name)[0]
        if '-' in stem:
            component, version = stem.split('-', 1)
            yield component, version, name


def newer(folder, posted):
    installed = {c.get('id'): c.get('version') for c in posted.get('components', [])}
    best = {}
    for component, version, name in catalogue(folder):
        if component in installed and version_key(version) > version_key(installed[component]):
            if component not in best or version_key(version) > version_key(best[component][0]):
                best[component] = (version, name)
    return [{'id': c, 'version': v, 'path': PACKAGES + n} for c, (v, n) in sorted(best.items())]


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument('--port', type=int, default=8180)
    parser.add_argument('--gam', default='gam:8080', help='GAM host:port that requests must name')
    parser.add_argument('--catalogue', default='.', help='folder of package files')
    parser.add_argument('--health', default='OK', help='status the heartbeat answers: OK or IMPAIRED')
    parser.add_argument('--feedback', default='feedback.log', help='file that keeps the feedback bodies')
    args = parser.parse_args()

    class Handler(BaseHTTPRequestHandler):
        def answer(self, code, body=b'', content_type='application/json'):
            self.send_response(code)
            self.send_header('Content-Type', content_type)
            self.send_header('Content-Length', str(len(body)))
            self.end_headers()
            self.wfile.write(body)

        def target(self):
            url = urlsplit(self.path)
            return url.path if url.netloc == args.gam else None

        def body(self):
            return self.rfile.read(int(self.headers.get('Content-Length', 0))).decode('utf-8-sig')

        def do_GET(self):
            path = self.target()
            if path is None:
                return self.answer(502)
            name = unquote(path[len(PACKAGES):]) if path.startswith(PACKAGES) else ''
            file = os.path.join(args.catalogue, name)
            if not name or os.path.basename(name) != name or not os.path.isfile(file):
                return self.answer(404)
            with open(file, 'rb') as f:
                self.answer(200, f.read(), 'application/octet-stream')

        def do_POST(self):
            path = self.target()
            if path is None:
                return self.answer(502)
            body = self.body()
            if path == '/gam/rest/versions':
                reply = {'version': API_VERSION, 'components': newer(args.catalogue, json.loads(body))}
            elif path == '/gam/rest/heartbeat':
                reply = {'version': API_VERSION, 'status': args.health}
            elif path == '/gam/rest/feedback':
                with open(args.feedback, 'a') as f:
                    f.write(body.rstrip() + '\n')
                reply = {}
            else:
                return self.answer(404)
            self.answer(200, json.dumps(reply).encode())

    server = ThreadingHTTPServer(('127.0.0.1', args.port), Handler)
    print('GAS stand-in on 127.0.0.1:%d for %s, health %s' % (args.port, args.gam, args.health), flush=True)
    server.serve_forever()


if __name__ == '__main__':
    main()
