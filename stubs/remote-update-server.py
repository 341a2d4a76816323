#!/usr/bin/env python3
# Stand-in for the remote update server that commands Prirelix Edge nodes (the peer of
# Updates/RemoteUpdateClient.cs and Updates/RemoteUpdateHostedService.cs); the real server is not
# in this tree. On loopback it serves ONE update command, signed with an ECDSA P-256 private key
# that you generate (none ships here), serves the command's payload, and appends every receipt it
# gets to a JSON-lines file. Every request is POST /control with
# {"deploymentId","nodeDeviceId","message":{"type":...}}:
#   type "command"  -> the signed frame {"Command": base64 command JSON, "Signature": base64 DER}
#   type "artifact" -> the payload bytes (read on each request, so changing the file after start
#                      serves a payload that no longer matches the signed size/hash)
#   type "receipt"  -> 204; the request is appended to --receipts
# The command names the release inside the payload (release/release-manifest.json) and carries the
# payload's size and SHA-256. Signing runs `openssl dgst -sha256 -sign KEY`.
#
#   openssl ecparam -name prime256v1 -genkey -noout -out /tmp/remote-key.pem
#   openssl ec -in /tmp/remote-key.pem -pubout -out DATA_ROOT/state/remote-update-signing-key.pem
#   echo http://127.0.0.1:8765/ > DATA_ROOT/state/remote-update-server.txt
#   python3 stubs/remote-update-server.py --key /tmp/remote-key.pem --payload OUT/edge-host-update.zip \
#       --deployment DEPLOYMENT --node NODE --previous-release ACTIVE_RELEASE_ID
import argparse
import base64
import datetime
import hashlib
import http.server
import json
import os
import subprocess
import time
import uuid
import zipfile

parser = argparse.ArgumentParser()
parser.add_argument("--key", required=True, help="PEM ECDSA P-256 private key")
parser.add_argument("--payload", required=True, help="edge-host-update.zip from build-release-payload")
parser.add_argument("--deployment", required=True)
parser.add_argument("--node", required=True)
parser.add_argument("--previous-release", required=True, help="release id the node must have active")
parser.add_argument("--window-minutes", type=int, default=60, help="apply window length from now")
parser.add_argument("--receipts", default="remote-update-receipts.jsonl")
parser.add_argument("--port", type=int, default=8765)
args = parser.parse_args()


def uuid7() -> str:
    raw = bytearray(int(time.time() * 1000).to_bytes(6, "big") + os.urandom(10))
    raw[6] = 0x70 | (raw[6] & 0x0F)
    raw[8] = 0x80 | (raw[8] & 0x3F)
    return str(uuid.UUID(bytes=bytes(raw)))


with open(args.payload, "rb") as payload:
    data = payload.read()
with zipfile.ZipFile(args.payload) as archive:
    manifest = json.loads(archive.read("release/release-manifest.json"))
now = datetime.datetime.now(datetime.timezone.utc).replace(microsecond=0)
command = json.dumps({
    "CommandId": str(uuid.uuid4()),
    "DeploymentId": args.deployment,
    "NodeDeviceId": args.node,
    "PreviousReleaseId": args.previous_release,
    "TargetReleaseId": manifest["release_id"],
    "ReleaseVersion": manifest["release_version"],
    "SourceCommit": manifest["source_commit"],
    "ArtifactId": uuid7(),
    "ArtifactSizeBytes": len(data),
    "ArtifactSHA256": hashlib.sha256(data).hexdigest(),
    "NotBefore": (now - datetime.timedelta(minutes=1)).isoformat(),
    "NotAfter": (now + datetime.timedelta(minutes=args.window_minutes)).isoformat(),
}).encode()
signature = subprocess.run(["openssl", "dgst", "-sha256", "-sign", args.key],
                           input=command, capture_output=True, check=True).stdout
frame = json.dumps({"Command": base64.b64encode(command).decode(),
                    "Signature": base64.b64encode(signature).decode()}).encode()
artifact_id = json.loads(command)["ArtifactId"]


class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_POST(self):
        body = json.loads(self.rfile.read(int(self.headers.get("Content-Length", "0"))) or b"{}")
        message = body.get("message") or {}
        if self.path != "/control":
            self.reply(404)
        elif message.get("type") == "command":
            self.reply(200, frame)
        elif message.get("type") == "artifact" and message.get("artifactId") == artifact_id:
            with open(args.payload, "rb") as served:
                self.reply(200, served.read())
        elif message.get("type") == "receipt":
            with open(args.receipts, "a", encoding="utf-8") as receipts:
                receipts.write(json.dumps(body) + "\n")
            self.reply(204)
        else:
            self.reply(400)

    def reply(self, status: int, content: bytes = b""):
        self.send_response(status)
        self.send_header("Content-Length", str(len(content)))
        self.end_headers()
        self.wfile.write(content)


print(command.decode(), flush=True)
http.server.ThreadingHTTPServer(("127.0.0.1", args.port), Handler).serve_forever()
