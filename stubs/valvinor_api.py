#!/usr/bin/env python3
# Stand-in dell'API ValviNor (il server vero non e' raggiungibile qui).
# Uso: python3 stubs/valvinor_api.py PORTA CARTELLA
# GET /api/random-wallpaper -> {"url": "<indirizzo di un'immagine della CARTELLA, a caso>"}
# GET /images/<nome>        -> il file <nome> della CARTELLA
import json, os, random, sys
from urllib.parse import quote, unquote
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

port, folder = int(sys.argv[1]), sys.argv[2]
IMAGES = ('.jpg', '.jpeg', '.png', '.bmp', '.gif')


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path == '/api/random-wallpaper':
            names = [n for n in os.listdir(folder) if n.lower().endswith(IMAGES)]
            if not names:
                return self.send_error(404, 'Nessuna immagine nella cartella')
            url = f'http://127.0.0.1:{port}/images/{quote(random.choice(names))}'
            return self.answer('application/json', json.dumps({'url': url}).encode())
        path = os.path.join(folder, unquote(os.path.basename(self.path)))
        if not self.path.startswith('/images/') or not os.path.isfile(path):
            return self.send_error(404)
        with open(path, 'rb') as f:
            self.answer('application/octet-stream', f.read())

    def answer(self, kind, body):
        self.send_response(200)
        self.send_header('Content-Type', kind)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)


ThreadingHTTPServer(('127.0.0.1', port), Handler).serve_forever()
