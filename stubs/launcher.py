# Stand-in for the Aura Radio launcher's local HTTP API, for running and testing the tray.
# Usage: python3 stubs/launcher.py [PORT] [live]
import sys, threading
from http.server import BaseHTTPRequestHandler, HTTPServer

live = "live" in sys.argv[2:]


class Handler(BaseHTTPRequestHandler):
    def answer(self, code, body):
        data = body.encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        print("GET " + self.path, flush=True)
        if self.path == "/api/tray/health":
            self.answer(200, '{"ok":true,"live":%s}' % ("true" if live else "false"))
        else:
            self.answer(404, "{}")

    def do_POST(self):
        print("POST " + self.path, flush=True)
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if self.path == "/api/window/open":
            self.answer(200, "{}")
            print("janela aberta", flush=True)
        elif self.path == "/api/quit":
            self.answer(200, "{}")
            print("encerrando", flush=True)
            threading.Thread(target=self.server.shutdown).start()
        else:
            self.answer(404, "{}")

    def log_message(self, *args):
        pass


port = int(sys.argv[1]) if len(sys.argv) > 1 else 8756
HTTPServer(("127.0.0.1", port), Handler).serve_forever()
