#!/usr/bin/env python3
"""Stand-in for the two hosts the program reaches, served over TLS on 127.0.0.1:443.

translation-db.example: a PostgREST-style REST interface over the JSON tables in feed/
(select=, col=eq.value, col=in.(a,b), order=col.desc,col2.asc, limit=; an apikey header is
required). raw.githubusercontent.com: the files under files/, by their path.
"""
import datetime, http.server, json, os, ssl, sys, urllib.parse

HERE = os.path.dirname(os.path.abspath(__file__))


def text(value):
    # A column's value as PostgREST writes it in a filter.
    if value is None:
        return "null"
    if isinstance(value, bool):
        return "true" if value else "false"
    return str(value)


def sort_key(value):
    if isinstance(value, str):
        try:
            return datetime.datetime.fromisoformat(value).timestamp()
        except ValueError:
            return value
    return value


def query(table, params):
    with open(os.path.join(HERE, "feed", table + ".json"), encoding="utf-8") as f:
        rows = json.load(f)
    select, order, limit = None, [], None
    for name, value in params:
        if name == "select":
            select = value.split(",")
        elif name == "order":
            order = [part.split(".") for part in value.split(",")]
        elif name == "limit":
            limit = int(value)
        else:
            operator, _, operand = value.partition(".")
            if operator == "eq":
                rows = [r for r in rows if text(r.get(name)) == operand]
            elif operator == "in" and operand.startswith("(") and operand.endswith(")"):
                allowed = operand[1:-1].split(",")
                rows = [r for r in rows if text(r.get(name)) in allowed]
            else:
                raise ValueError("unsupported filter " + name + "=" + value)
    for column, *direction in reversed(order):
        rows.sort(key=lambda r: sort_key(r.get(column)), reverse=direction[:1] == ["desc"])
    if limit is not None:
        rows = rows[:limit]
    if select:
        rows = [{c: r.get(c) for c in select} for r in rows]
    return rows


class Handler(http.server.BaseHTTPRequestHandler):
    def send(self, status, body, kind):
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        host = (self.headers.get("Host") or "").split(":")[0]
        url = urllib.parse.urlsplit(self.path)
        if host == "translation-db.example" and url.path.startswith("/rest/v1/"):
            table = url.path[len("/rest/v1/"):]
            if not self.headers.get("apikey"):
                return self.send(401, b'{"message":"No API key found in request"}', "application/json")
            if "/" in table or not os.path.isfile(os.path.join(HERE, "feed", table + ".json")):
                return self.send(404, b'{"message":"relation does not exist"}', "application/json")
            try:
                rows = query(table, urllib.parse.parse_qsl(url.query, keep_blank_values=True))
            except ValueError as error:
                return self.send(400, json.dumps({"message": str(error)}).encode(), "application/json")
            return self.send(200, json.dumps(rows).encode(), "application/json")
        if host == "raw.githubusercontent.com":
            root = os.path.join(HERE, "files")
            file = os.path.normpath(os.path.join(root, urllib.parse.unquote(url.path).lstrip("/")))
            if file.startswith(root + os.sep) and os.path.isfile(file):
                with open(file, "rb") as f:
                    return self.send(200, f.read(), "application/octet-stream")
        self.send(404, b"404: Not Found", "text/plain")


if __name__ == "__main__":
    tls = sys.argv[1]
    server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(os.path.join(tls, "server.crt"), os.path.join(tls, "server.key"))
    server.socket = context.wrap_socket(server.socket, server_side=True)
    server.serve_forever()
