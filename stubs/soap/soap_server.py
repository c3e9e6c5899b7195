#!/usr/bin/python3
"""SMS gateway and push server stand-in (stub): the two SOAP 1.1 services the ContactInvitation
service calls, on 127.0.0.1, writing what they receive to outbox files, one JSON object a line.

- templateSMS (SMS gateway): checks the AuthHeader against the account, splits the "!#!"-joined
  fields of the batch, refuses it when their counts disagree, records each SMS in the SMS outbox
  and answers "0#!#<count>"; otherwise a non-zero code.
- SendPushMsg2iPhone, SendPushMsg2Android, SendPushMsgBulk (push server): record each push in the
  push outbox and answer with their count.

Usage: soap_server.py [--port 8731] [--username U] [--password P] [--sms-outbox F] [--push-outbox F]
"""
import argparse
import json
import threading
import xml.etree.ElementTree as ET
from http.server import HTTPServer, BaseHTTPRequestHandler
from xml.sax.saxutils import escape

parser = argparse.ArgumentParser()
parser.add_argument("--port", type=int, default=8731)
parser.add_argument("--username", default="contactinvitation")
parser.add_argument("--password", default="gateway-secret")
parser.add_argument("--sms-outbox", default="sms_outbox.jsonl")
parser.add_argument("--push-outbox", default="push_outbox.jsonl")
settings = parser.parse_args()
lock = threading.Lock()


def local(tag):
    return tag.rsplit("}", 1)[-1]


def fields(element):
    return {local(child.tag): child.text or "" for child in element}


def record(outbox, items):
    with lock, open(outbox, "a", encoding="utf-8") as f:
        for item in items:
            f.write(json.dumps(item) + "\n")
    return len(items)


def template_sms(header, request):
    auth_header = header.find("{*}AuthHeader") if header is not None else None
    auth = fields(auth_header) if auth_header is not None else {}
    if auth.get("username") != settings.username or auth.get("password") != settings.password:
        return "1#!#authentication failed"
    sms = fields(request.find("{*}sms"))
    names = ["phoneNumber", "message", "sms_type_id", "senderId", "unicodeMessage",
             "priority", "notify", "vbApp", "vbIdTime", "destinationPort"]
    columns = [sms.get(name, "").split("!#!") for name in names]
    if len({len(c) for c in columns}) != 1:
        return "2#!#field counts differ"
    count = record(settings.sms_outbox, [
        {"number": row[0], "text": row[1], "type": row[2], "sender": row[3], "unicodeMessage": row[4]}
        for row in zip(*columns)])
    return "0#!#%d" % count


def push(method, request):
    values = fields(request)
    if method == "SendPushMsgBulk":
        devices = [fields(d) for d in request.find("{*}devices")]
        items = [{"platform": d.get("Type"), "token": d.get("Token"), "message": d.get("Message")} for d in devices]
    else:
        platform = "ios" if method == "SendPushMsg2iPhone" else "android"
        items = [{"platform": platform, "token": values.get("token"), "message": values.get("message")}]
    return str(record(settings.push_outbox, items))


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        envelope = ET.fromstring(self.rfile.read(int(self.headers["Content-Length"])))
        request = envelope.find("{*}Body")[0]
        method, namespace = local(request.tag), request.tag[1:].split("}")[0]
        if method == "templateSMS":
            result, status = template_sms(envelope.find("{*}Header"), request), 200
        elif method in ("SendPushMsg2iPhone", "SendPushMsg2Android", "SendPushMsgBulk"):
            result, status = push(method, request), 200
        else:
            result, status = None, 500
        if result is None:
            body = ("<soap:Fault><faultcode>soap:Client</faultcode><faultstring>Unknown method %s</faultstring>"
                    "</soap:Fault>" % escape(method))
        else:
            body = '<{0}Response xmlns="{1}"><{0}Result>{2}</{0}Result></{0}Response>'.format(
                method, namespace, escape(result))
        answer = ('<?xml version="1.0" encoding="utf-8"?><soap:Envelope '
                  'xmlns:soap="http://schemas.xmlsoap.org/soap/envelope/"><soap:Body>%s</soap:Body></soap:Envelope>'
                  % body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "text/xml; charset=utf-8")
        self.send_header("Content-Length", str(len(answer)))
        self.end_headers()
        self.wfile.write(answer)


if __name__ == "__main__":
    HTTPServer(("127.0.0.1", settings.port), Handler).serve_forever()
