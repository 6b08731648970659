#!/usr/bin/env python3
"""Stand-in for the instance metadata service (IMDS), on loopback, with the reads the EG programs make.

PUT /latest/api/token issues a session token for the seconds given in the header
X-aws-ec2-metadata-token-ttl-seconds; every GET must carry a live token in X-aws-ec2-metadata-token.
  GET /latest/meta-data                                 the metadata keys
  GET /latest/meta-data/instance-type                   --instance-type
  GET /latest/meta-data/elastic-gpus/associations       the accelerator id (one a line)
  GET /latest/meta-data/elastic-gpus/associations/<id>  JSON: elasticGpuId, elasticGpuType and
                                                        connectionConfig (ipv4Address, port: --gas)
Without --attachment no accelerator is attached and the association paths answer 404.
Each request is logged on stderr.
"""
import argparse
import json
import secrets
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

ASSOCIATIONS = '/latest/meta-data/elastic-gpus/associations'


def pages(args):
    found = {'/latest/meta-data': 'instance-type', '/latest/meta-data/instance-type': args.instance_type}
    if args.attachment:
        host, port = args.gas.rsplit(':', 1)
        found['/latest/meta-data'] += '\nelastic-gpus/'
        found[ASSOCIATIONS] = args.attachment
        found[ASSOCIATIONS + '/' + args.attachment] = json.dumps({
            'version': '2016-11-30',
            'elasticGpuId': args.attachment,
            'elasticGpuType': args.gpu_type,
            'elasticGpuState': 'ATTACHED',
            'connectionConfig': {'ipv4Address': host, 'port': int(port)},
        }, indent=2)
    return found


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument('--port', type=int, default=8169)
    parser.add_argument('--attachment', help='id of the attached accelerator; leave out for none')
    parser.add_argument('--gpu-type', default='eg1.medium')
    parser.add_argument('--gas', default='127.0.0.1:8180', help='GAS address handed out, host:port')
    parser.add_argument('--instance-type', default='m5.large')
    args = parser.parse_args()
    found = pages(args)
    tokens = {}

    class Handler(BaseHTTPRequestHandler):
        def answer(self, code, body=''):
            data = body.encode()
            self.send_response(code)
            self.send_header('Content-Type', 'text/plain')
            self.send_header('Content-Length', str(len(data)))
            self.end_headers()
            self.wfile.write(data)

        def do_PUT(self):
            ttl = self.headers.get('X-aws-ec2-metadata-token-ttl-seconds', '')
            if self.path != '/latest/api/token' or not ttl.isdigit() or not 1 <= int(ttl) <= 21600:
                return self.answer(400)
            token = secrets.token_urlsafe(32)
            tokens[token] = time.time() + int(ttl)
            self.answer(200, token)

        def do_GET(self):
            if tokens.get(self.headers.get('X-aws-ec2-metadata-token'), 0) < time.time():
                return self.answer(401)
            path = self.path.rstrip('/')
            if path not in found:
                return self.answer(404)
            self.answer(200, found[path])

    server = ThreadingHTTPServer(('127.0.0.1', args.port), Handler)
    print('IMDS stand-in on 127.0.0.1:%d, attachment %s' % (args.port, args.attachment or 'none'), flush=True)
    server.serve_forever()


if __name__ == '__main__':
    main()
