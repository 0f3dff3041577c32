#!/usr/bin/env python3
# Stand-in for the battery catalog server that OnlineLookup queries (GET /api/v1/lookup?pn=...).
# Answers on 127.0.0.1 only, from the small JSON catalog next to this file (or the one given as
# the second argument), matching the part number with case and separators aside. Every URL it
# returns is on the host that the request came to (its Host header), as a real server answers on
# its own host. Run: python3 catalog_server.py PORT [CATALOG.json]
import json, os, re, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, quote, urlsplit

PORT = int(sys.argv[1])
with open(sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "catalog.json")) as f:
    CATALOG = json.load(f)["batteries"]

def key(text):
    return re.sub(r"[^0-9A-Z]", "", (text or "").upper())

def page(host, kind, name):
    return "%s/%s/%s" % (host, kind, quote(key(name).lower()))

def fits(laptop, battery):
    return any(key(m) in key(laptop) for m in battery["models"])

def lookup(q, host):
    pn = (q.get("pn") or [""])[0]
    found = [b for b in CATALOG if key(pn) in map(key, b["part_numbers"])]
    laptop = next((n for n in q.get("laptop_name", []) + q.get("laptop", []) if any(fits(n, b) for b in CATALOG)), None)
    answer = {"query": pn, "search_url": "%s/search?q=%s" % (host, quote(pn)), "guide_url": host + "/guide/battery-health",
              "batteries": [{"title": b["title"], "part_number": b["part_numbers"][0], "brand": b["brand"], "kind": b["kind"],
                             "voltage_v": b["voltage_v"], "capacity_wh": b["capacity_wh"], "capacity_mah": b["capacity_mah"],
                             "cells": b["cells"], "technology": b["technology"], "model_count": len(b["models"]),
                             "top_models": b["models"][:10], "url": page(host, "battery", b["part_numbers"][0])} for b in found]}
    if found:
        part = next(p for p in found[0]["part_numbers"] if key(p) == key(pn))
        answer["part"] = {"pn": part, "url": page(host, "part", part), "battery_count": len(found)}
    if laptop:
        answer["laptop"] = {"name": laptop, "url": page(host, "laptop", laptop), "battery_count": sum(fits(laptop, b) for b in CATALOG)}
    return answer

class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        q = parse_qs(url.query)
        if url.path != "/api/v1/lookup" or not q.get("pn"):
            self.send_error(404 if url.path != "/api/v1/lookup" else 400)
            return
        body = json.dumps(lookup(q, "http://" + self.headers.get("Host", "127.0.0.1:%d" % PORT))).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
