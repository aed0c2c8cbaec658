#!/usr/bin/python3
"""Stand-in for the client application that starts the palm-vein server.

Usage: client.py COMMAND [ARG ...] < requests.jsonl

Makes two pipes, starts COMMAND with the two descriptor numbers appended (the one the server
writes its replies to, then the one it reads requests from), sends each JSON line of standard
input as a MessagePack map and prints each reply as one JSON line.
"""
import json
import os
import subprocess
import sys

import msgpack

reply_read, reply_write = os.pipe()
request_read, request_write = os.pipe()
server = subprocess.Popen(sys.argv[1:] + [str(reply_write), str(request_read)],
                          pass_fds=(reply_write, request_read))
os.close(reply_write)
os.close(request_read)

requests = os.fdopen(request_write, "wb")
replies = msgpack.Unpacker(os.fdopen(reply_read, "rb", buffering=0), raw=False)
for line in sys.stdin:
    if not line.strip():
        continue
    requests.write(msgpack.packb(json.loads(line)))
    requests.flush()
    print(json.dumps(next(replies), ensure_ascii=False), flush=True)

requests.close()
sys.exit(server.wait())
