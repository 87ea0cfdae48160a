#!/usr/bin/env python3
"""Stand-in for the Twilio SMS API, which cannot be reached from here.

Takes the POST that VelroLor.Membership.Core's TwilioSmsEventHandler sends to
/2010-04-01/Accounts/{AccountSid}/Messages.json (Basic auth of the account sid and token,
form fields From, To, Body), answers 201 with a message resource as the API does, and appends
each message as one JSON line to the messages file, where a user or a test reads it.

Usage: python3 sms_server.py [port] [messages file] [auth token]
(defaults: 8089, /tmp/backend/sms.jsonl, any token accepted)
"""
import base64
import datetime
import json
import os
import re
import sys
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs

PORT = int(sys.argv[1]) if len(sys.argv) > 1 else 8089
MESSAGES_FILE = sys.argv[2] if len(sys.argv) > 2 else "/tmp/backend/sms.jsonl"
AUTH_TOKEN = sys.argv[3] if len(sys.argv) > 3 else None
PATH = re.compile(r"^/2010-04-01/Accounts/([^/]+)/Messages\.json$")


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def error(self, status, code, message):
        self.answer(status, {"code": code, "message": message, "status": status})

    def do_POST(self):
        match = PATH.match(self.path)
        if not match:
            return self.error(404, 20404, "The requested resource was not found")
        account_sid = match.group(1)
        try:
            scheme, credentials = self.headers.get("Authorization", "").split(" ", 1)
            sid, token = base64.b64decode(credentials).decode().split(":", 1)
        except ValueError:
            scheme = sid = token = None
        if scheme != "Basic" or sid != account_sid or (AUTH_TOKEN is not None and token != AUTH_TOKEN):
            return self.error(401, 20003, "Authenticate")

        length = int(self.headers.get("Content-Length", 0))
        form = {key: values[0] for key, values in parse_qs(self.rfile.read(length).decode()).items()}
        for field, code in (("To", 21604), ("From", 21603), ("Body", 21602)):
            if not form.get(field):
                return self.error(400, code, f"A '{field}' parameter is required.")

        now = datetime.datetime.now(datetime.timezone.utc)
        message = {"sid": "SM" + uuid.uuid4().hex, "account_sid": account_sid, "from": form["From"],
                   "to": form["To"], "body": form["Body"], "status": "queued",
                   "date_created": now.strftime("%a, %d %b %Y %H:%M:%S +0000")}
        os.makedirs(os.path.dirname(os.path.abspath(MESSAGES_FILE)), exist_ok=True)
        with open(MESSAGES_FILE, "a") as messages:
            messages.write(json.dumps(message) + "\n")
        self.answer(201, message)


ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
