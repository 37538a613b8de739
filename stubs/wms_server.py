#!/usr/bin/env python3
"""Stand-in for the warehouse system's print API (shared/wms-protocol.md), for runs and tests.

Accounts and printers come from wms.json beside this file; tokens and jobs live in memory.
Usage: python3 wms_server.py [--port 8000] [--data wms.json]"""
import argparse, json, os, re, secrets, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

lock = threading.Lock()
tokens = {}  # token -> account
jobs = []
FIRST_ID = int(time.time() * 1000)  # job ids do not repeat across restarts, as the agent's sent records expect


class ApiError(Exception):
    def __init__(self, status, message):
        super().__init__(message)
        self.status = status


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"  # keeps the agent's connection open between calls

    def answer(self, status, body):
        data = json.dumps(body, ensure_ascii=False).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        if self.path.strip("/") != "admin/jobs":
            return self.answer(404, {"error": "not found"})
        with lock:
            self.answer(200, {"jobs": [{k: v for k, v in job.items() if k != "html"} for job in jobs]})

    def do_POST(self):
        try:
            body = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or b"{}")
            with lock:
                self.answer(200, self.route(self.path.strip("/"), body))
        except ApiError as error:
            self.answer(error.status, {"error": str(error)})
        except (ValueError, KeyError, TypeError) as error:
            self.answer(400, {"error": "bad request: %s" % error})

    def account(self):
        auth = self.headers.get("Authorization", "")
        account = tokens.get(auth[7:]) if auth.startswith("Bearer ") else None
        if account is None:
            raise ApiError(401, "令牌无效或已过期")
        return account

    def route(self, path, body):
        if path == "auth/login":
            for account in DATA["accounts"]:
                if account["username"] == body["username"] and account["password"] == body["password"]:
                    token = secrets.token_hex(16)
                    tokens[token] = account
                    return {"token": token, "station": account["station"], "printers": DATA["printers"]}
            raise ApiError(401, "账号或密码错误")
        if path == "admin/jobs":
            printer = next((p for p in DATA["printers"] if p["id"] == int(body["printer_id"])), None)
            if printer is None:
                raise ApiError(400, "unknown printer")
            job = {"id": FIRST_ID + len(jobs), "printer_id": printer["id"], "html": body["html"], "width_mm": body["width_mm"],
                   "height_mm": body["height_mm"], "state": "queued", "error": None, "claim_token": None, "station": None, "device": None}
            jobs.append(job)
            return {"id": job["id"]}
        account = self.account()
        if path == "auth/session":
            return {"station": account["station"], "printers": DATA["printers"]}
        if path == "jobs/claim":
            job = next((j for j in jobs if j["state"] == "queued"), None)
            if job is None:
                return {"job": None}
            job.update(state="claimed", claim_token=secrets.token_hex(16), station=body["station"], device=self.headers.get("X-Print-Device"))
            printer = next(p for p in DATA["printers"] if p["id"] == job["printer_id"])
            return {"job": {"id": job["id"], "claim_token": job["claim_token"], "printer": printer,
                            "document": {"html": job["html"], "width_mm": job["width_mm"], "height_mm": job["height_mm"]}}}
        match = re.fullmatch(r"jobs/(\d+)/(start|report)", path)
        job = jobs[int(match.group(1)) - FIRST_ID] if match and 0 <= int(match.group(1)) - FIRST_ID < len(jobs) else None
        if job is None:
            raise ApiError(404, "not found")
        if body["claim_token"] != job["claim_token"]:
            raise ApiError(409, "认领令牌已失效")
        if match.group(2) == "start":
            job["state"] = "started"
        else:
            if body["status"] not in ("submitted", "failed", "uncertain"):
                raise ApiError(400, "unknown status")
            job.update(state=body["status"], error=body.get("error"))
        return {}

    def log_message(self, format, *args):
        pass


if __name__ == "__main__":
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=8000)
    parser.add_argument("--data", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "wms.json"))
    arguments = parser.parse_args()
    with open(arguments.data, encoding="utf-8") as f:
        DATA = json.load(f)
    server = ThreadingHTTPServer(("127.0.0.1", arguments.port), Handler)
    print("warehouse server stand-in on http://127.0.0.1:%d/" % server.server_address[1], flush=True)
    server.serve_forever()
