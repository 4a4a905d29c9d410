#!/usr/bin/env python3
# Stand-in for the company NAS panel: an HTTPS server on 127.0.0.1:18443 with the self-signed
# certificate cert.pem beside it (trust it for Mono with `cert-sync --user cert.pem`). It serves
# the home page (a lasting session cookie, panel, outside, ms-excel, new-window and attachment
# links), /raporty, /login, /pliki/zestawienie.csv and /desktop/releases/latest.json, a release
# note whose signature is random bytes: the NAS's private key is not here, so UpdateKey refuses it.
import base64, http.server, json, os, ssl

HOME = """<html><head><title>Panel</title></head><body><h1>Panel firmowy</h1>
<p>Sesja: %s</p>
<p><a href="/raporty">Raporty</a></p>
<p><a href="/raporty" target="_blank">Raporty w nowym oknie</a></p>
<p><a href="/pliki/zestawienie.csv">Zestawienie (CSV)</a></p>
<p><a href="ms-excel:ofe|u|https://127.0.0.1:18443/pliki/zestawienie.csv">Otwórz w Excelu</a></p>
<p><a href="http://example.com/">Strona zewnętrzna</a></p>
<p><a href="/login">Logowanie</a></p></body></html>"""
LOGIN = """<html><body><h1>Logowanie</h1><form action="/login" method="post">
<label>Użytkownik <input name="user"></label><button type="submit">Zaloguj</button></form></body></html>"""


def note():
    release = {"appVersion": "1.0.6", "systemVersion": "2.1", "package": "PanelFirmowy-1.0.6.zip", "sha256": "0" * 64}
    return json.dumps({"payload": base64.b64encode(json.dumps(release).encode()).decode(),
                       "signature": base64.b64encode(os.urandom(384)).decode()})


class Panel(http.server.BaseHTTPRequestHandler):
    def reply(self, body, kind="text/html; charset=utf-8", headers=()):
        data = body.encode()
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        for name, value in headers:
            self.send_header(name, value)
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        path = self.path.split("?")[0]
        if path == "/":
            known = "sesja=" in self.headers.get("Cookie", "")
            cookie = () if known else [("Set-Cookie", "sesja=%s; Max-Age=2592000; Path=/; Secure; HttpOnly" % os.urandom(8).hex())]
            self.reply(HOME % ("zachowana" if known else "nowa"), headers=cookie)
        elif path == "/raporty":
            self.reply("<html><body><h1>Raporty</h1><p><a href=\"/\">Strona główna</a></p></body></html>")
        elif path == "/login":
            self.reply(LOGIN)
        elif path == "/pliki/zestawienie.csv":
            self.reply("firma;suma\nALFATEX;1200\nBETAKOM;830\n", "text/csv",
                       [("Content-Disposition", 'attachment; filename="zestawienie.csv"')])
        elif path == "/desktop/releases/latest.json":
            self.reply(note(), "application/json")
        else:
            self.send_error(404)


here = os.path.dirname(os.path.abspath(__file__))
server = http.server.ThreadingHTTPServer(("127.0.0.1", 18443), Panel)
tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
tls.load_cert_chain(os.path.join(here, "cert.pem"), os.path.join(here, "key.pem"))
server.socket = tls.wrap_socket(server.socket, server_side=True)
server.serve_forever()
