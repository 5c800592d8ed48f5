#!/usr/bin/python3
"""Starts FTP, FTPS and SFTP servers on 127.0.0.1 over one folder, for the tests and the example.

usage: servers.py ROOT USER PASSWORD [--ftp PORT] [--ftps PORT] [--sftp PORT] [--nochmod]

Port 0 takes a free port. Each server prints "<kind> <port>" once it listens, then "ready".
--nochmod makes the FTP servers answer SITE CHMOD as an unknown command.
Runs until killed.
"""
import argparse
import asyncio
import logging
import os
import sys
import tempfile
import threading
import warnings

warnings.simplefilter("ignore")

import asyncssh
from OpenSSL import crypto
from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import FTPHandler, TLS_FTPHandler
from pyftpdlib.ioloop import IOLoop
from pyftpdlib.log import config_logging
from pyftpdlib.servers import ThreadedFTPServer

HOST = "127.0.0.1"


def self_signed_certificate(folder):
    key = crypto.PKey()
    key.generate_key(crypto.TYPE_RSA, 2048)
    cert = crypto.X509()
    cert.get_subject().CN = HOST
    cert.set_serial_number(1)
    cert.gmtime_adj_notBefore(0)
    cert.gmtime_adj_notAfter(86400)
    cert.set_issuer(cert.get_subject())
    cert.set_pubkey(key)
    cert.sign(key, "sha256")
    path = os.path.join(folder, "server.pem")
    with open(path, "wb") as f:
        f.write(crypto.dump_privatekey(crypto.FILETYPE_PEM, key))
        f.write(crypto.dump_certificate(crypto.FILETYPE_PEM, cert))
    return path


def start_ftp(kind, port, args, certfile):
    authorizer = DummyAuthorizer()
    authorizer.add_user(args.user, args.password, args.root, perm="elradfmwMT")
    base = TLS_FTPHandler if kind == "ftps" else FTPHandler
    attributes = {"authorizer": authorizer, "banner": "ready", "permit_foreign_addresses": False}
    if kind == "ftps":
        attributes.update(certfile=certfile, tls_control_required=True, tls_data_required=True)
    if args.nochmod:
        attributes["proto_cmds"] = {k: v for k, v in base.proto_cmds.items() if k != "SITE CHMOD"}
    handler = type(kind.upper() + "Handler", (base,), attributes)
    server = ThreadedFTPServer((HOST, port), handler, ioloop=IOLoop())
    threading.Thread(target=server.serve_forever, daemon=True).start()
    return server.address[1]


class PasswordServer(asyncssh.SSHServer):
    def __init__(self, user, password):
        self.user, self.password = user, password

    def begin_auth(self, username):
        return True

    def password_auth_supported(self):
        return True

    def validate_password(self, username, password):
        return username == self.user and password == self.password


async def start_sftp(port, args):
    server = await asyncssh.listen(
        HOST, port,
        server_host_keys=[asyncssh.generate_private_key("ssh-ed25519")],
        server_factory=lambda: PasswordServer(args.user, args.password),
        sftp_factory=lambda chan: asyncssh.SFTPServer(chan, chroot=os.fsencode(args.root)))
    return server.sockets[0].getsockname()[1]


async def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("root")
    parser.add_argument("user")
    parser.add_argument("password")
    parser.add_argument("--ftp", type=int)
    parser.add_argument("--ftps", type=int)
    parser.add_argument("--sftp", type=int)
    parser.add_argument("--nochmod", action="store_true")
    args = parser.parse_args()
    args.root = os.path.abspath(args.root)
    config_logging(level=logging.WARNING)
    folder = tempfile.mkdtemp()
    if args.ftp is not None:
        print("ftp", start_ftp("ftp", args.ftp, args, None))
    if args.ftps is not None:
        print("ftps", start_ftp("ftps", args.ftps, args, self_signed_certificate(folder)))
    if args.sftp is not None:
        print("sftp", await start_sftp(args.sftp, args))
    print("ready")
    sys.stdout.flush()
    await asyncio.Event().wait()


if __name__ == "__main__":
    asyncio.run(main())
