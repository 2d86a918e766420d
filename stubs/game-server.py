#!/usr/bin/env python3
"""Stand-in for the DORTETO game server (outside code, not part of the launcher): listens on
127.0.0.1:44405 and accepts connections, which is all the launcher's status check asks of it."""
import socket

with socket.create_server(("127.0.0.1", 44405)) as server:
    while True:
        server.accept()[0].close()
