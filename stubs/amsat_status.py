#!/usr/bin/env python3
"""Stand-in for the AMSAT satellite status server that SatelliteStatus.getInfo asks.

Serves GET ...?name=NAME&hours=N on 127.0.0.1:PORT: the reports from a JSON file whose name is
NAME (trimmed) and whose reported_time ("dd-mm-yyyy HH:MM:SS", UTC) lies within the last N hours,
as a JSON list with the keys getInfo reads (name, reported_time, callsign, report, grid_square).
Point the AmsatStatusURL setting at http://127.0.0.1:PORT/status/api/v1/sat_info.php
Usage: python3 stubs/amsat_status.py REPORTS.json [PORT]   (default port 8080)
"""
import datetime
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs, urlparse

FORMAT = '%d-%m-%Y %H:%M:%S'


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        query = parse_qs(urlparse(self.path).query)
        name = query.get('name', [''])[0].strip()
        hours = float(query.get('hours', ['24'])[0].strip())
        since = datetime.datetime.utcnow() - datetime.timedelta(hours=hours)
        with open(sys.argv[1]) as f:
            reports = [r for r in json.load(f) if r['name'] == name
                       and datetime.datetime.strptime(r['reported_time'], FORMAT) >= since]
        body = json.dumps(reports).encode()
        self.send_response(200)
        self.send_header('Content-Type', 'application/json')
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)
        print('asked for %r within %g hours: %d reports' % (name, hours, len(reports)), flush=True)


if __name__ == '__main__':
    if len(sys.argv) < 2:
        sys.exit(__doc__)
    port = int(sys.argv[2]) if len(sys.argv) > 2 else 8080
    print('AMSAT status stand-in on http://127.0.0.1:%d' % port, flush=True)
    HTTPServer(('127.0.0.1', port), Handler).serve_forever()
