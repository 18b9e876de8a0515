#!/usr/bin/env python3
"""Stand-in for the JumpStart API and JumpConnect, servers that command the agents and can't be
had here. It answers the form POSTs that the agent, ROI_Helper and DatabaseAccess send
(method_name getDbInfo, getTemporaryCredentials, get_ja_settings, insertRSQueue) for each
auth_token from a settings file, and records every request, JumpConnect's hj_data posts too, one
JSON line each.

    python3 stubs/jumpstart_api.py --port 8680 --settings api_settings.json --record api_calls.jsonl

The settings file: {"keys": {"<auth_token>": {"db": {getDbInfo's row}, "ja_settings":
{get_ja_settings's row}, "credentials": {"AccessKeyId": .., "SecretAccessKey": ..,
"SessionToken": ..}}}}. A path containing /down answers 500, for the callers' retry addresses.
"""
import argparse
import json
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qsl

lock = threading.Lock()


def agent_fields(body):
    """The agent posts its fields unencoded, with <, >, %, + and - swapped for tokens."""
    fields = {}
    for pair in body.split("&"):
        name, _, value = pair.partition("=")
        value = value.replace("[[pct]]", "%").replace("[[plus]]", "+").replace("[[minus]]", "-")
        fields[name] = value.replace("%%lt%%", "<").replace("%%gt%%", ">")
    return fields


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode("utf-8", "replace")
        if body.startswith("method_name="):
            fields = agent_fields(body)
        else:
            fields = dict(parse_qsl(body, keep_blank_values=True))
        with lock, open(self.server.record, "a") as f:
            f.write(json.dumps({"path": self.path, "secret_key": self.headers.get("SecretKey", ""), "fields": fields}) + "\n")
        if "/down" in self.path:
            return self.answer(500, {"status": "ERROR"})
        self.answer(200, self.response(fields))

    def response(self, fields):
        method = fields.get("method_name")
        if method is None:
            return {"status": "OK"}
        with open(self.server.settings) as f:
            agent = json.load(f)["keys"].get(fields.get("auth_token", ""))
        if agent is None:
            return {"status": "ERROR", "response": "unknown auth_token"}
        if method == "getDbInfo":
            return {"status": "OK", "response": [agent["db"]]}
        if method == "get_ja_settings":
            return {"status": "OK", "response": [agent["ja_settings"]]}
        if method == "getTemporaryCredentials":
            return agent["credentials"]
        if method == "insertRSQueue":
            return {"status": "OK", "response": {"Update Status": "SUCCESS"}}
        return {"status": "ERROR", "response": "unknown method_name"}

    def answer(self, status, obj):
        data = json.dumps(obj).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    p = argparse.ArgumentParser()
    p.add_argument("--port", type=int, default=8680)
    p.add_argument("--settings", required=True)
    p.add_argument("--record", required=True)
    a = p.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", a.port), Handler)
    server.settings, server.record = a.settings, a.record
    server.serve_forever()
