# Lab web hosts (run on the LAN through stubs/lab/lan) on ADDR:80 and ADDR:443 (CERT/KEY), by Host:
# promo-bbva.top redirects to the look-alike bbva-seguridad-mx.top login form, /hop/N to /hop/N+1 without
# end, and tienda.lab is a shop that sends no security headers.
import http.server, ssl, sys, threading

class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        host, path = self.headers.get("Host", "").split(":")[0], self.path
        if path.startswith("/hop/"): self.reply(302, location="/hop/%d" % (int(path[5:]) + 1))
        elif host == "promo-bbva.top": self.reply(302, location="http://bbva-seguridad-mx.top/acceso")
        elif host == "bbva-seguridad-mx.top": self.reply(200, 'Cliente <input name="u"> Clave <input type="password" name="p">')
        elif host == "tienda.lab" and path == "/":
            self.reply(200, '<form action="http://tienda.lab/pago"><input name="tarjeta"></form>', cookie="sessionid=7f3a")
        else: self.reply(404)

    def reply(self, status, body="", location=None, cookie=None):
        self.send_response(status)
        for name, value in (("Location", location), ("Set-Cookie", cookie)):
            if value: self.send_header(name, value)
        self.send_header("Content-Length", str(len(body.encode())))
        self.end_headers()
        self.wfile.write(body.encode())

    def log_message(self, *args): pass

addr, cert, key = sys.argv[1:4]
tls = http.server.ThreadingHTTPServer((addr, 443), Handler)
ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
ctx.load_cert_chain(cert, key)
tls.socket = ctx.wrap_socket(tls.socket, server_side=True)
threading.Thread(target=tls.serve_forever, daemon=True).start()
http.server.ThreadingHTTPServer((addr, 80), Handler).serve_forever()
