#!/usr/bin/env python3
# Stand-in for the update server and the IMKeyDelivery SOAP web service, on 127.0.0.1 only.
# Serves the SQL scripts in this folder under any path that ends in their name, answers the
# IMKeyDeliverySuccess call (true only for a well-formed report) and appends each report it
# receives, as one JSON line, to the record file.
# Usage: python3 stubs/server.py [PORT] [RECORD_FILE]   (defaults: 8765, reports.jsonl)
import http.server, json, os, sys, xml.etree.ElementTree as ET

HERE = os.path.dirname(os.path.abspath(__file__))
PORT = int(sys.argv[1]) if len(sys.argv) > 1 else 8765
RECORD = sys.argv[2] if len(sys.argv) > 2 else "reports.jsonl"
FIELDS = ("natCode", "clinSysID", "installerVersion", "message", "result")


def parse_report(body):
    call = next(e for e in ET.fromstring(body).iter() if e.tag.endswith("}IMKeyDeliverySuccess"))
    report = {e.tag.split("}")[-1]: e.text or "" for e in call}
    if set(FIELDS) - set(report) or report["result"] not in ("true", "false"):
        raise ValueError("incomplete report")
    report["clinSysID"] = int(report["clinSysID"])
    report["result"] = report["result"] == "true"
    return report


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        path = os.path.join(HERE, os.path.basename(self.path))
        if not path.endswith(".sql") or not os.path.isfile(path):
            return self.send_error(404)
        self.answer(200, "text/plain", open(path, "rb").read())

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        try:
            report, accepted = parse_report(body), True
        except Exception as ex:
            report, accepted = {"error": str(ex)}, False
        report["path"] = self.path
        with open(RECORD, "a") as record:
            record.write(json.dumps(report) + "\n")
        self.answer(200, "text/xml; charset=utf-8", (
            '<?xml version="1.0" encoding="utf-8"?><soap:Envelope xmlns:soap="http://schemas.xmlsoap.org/soap/envelope/">'
            '<soap:Body><IMKeyDeliverySuccessResponse xmlns="http://tempuri.org/"><IMKeyDeliverySuccessResult>%s'
            '</IMKeyDeliverySuccessResult></IMKeyDeliverySuccessResponse></soap:Body></soap:Envelope>'
            % str(accepted).lower()).encode())

    def answer(self, status, content_type, data):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


http.server.ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
