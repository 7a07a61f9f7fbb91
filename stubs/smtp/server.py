#!/usr/bin/python3
# Stand-in SMTP server for tests and runs on this machine: Debian's python3-aiosmtpd on 127.0.0.1,
# keeping each message it receives as one .eml file in a folder so tests can read the content back.
# Each file is the message as received, preceded by X-Envelope-From / X-Envelope-To (and
# X-Authenticated-User when the client signed in) header lines. AUTH PLAIN/LOGIN is offered
# without TLS when a user and password are given; wrong credentials are refused (535), and with
# --auth-required a client that has not signed in is refused too (530).
import argparse
import datetime
import itertools
import logging
import os
import threading

from aiosmtpd.controller import Controller
from aiosmtpd.smtp import AuthResult, LoginPassword

counter = itertools.count(1)


class KeepMail:
    def __init__(self, folder):
        self.folder = folder

    async def handle_DATA(self, server, session, envelope):
        stamp = datetime.datetime.now().strftime("%Y%m%d-%H%M%S-%f")
        name = os.path.join(self.folder, "%s-%04d.eml" % (stamp, next(counter)))
        head = "X-Envelope-From: %s\r\nX-Envelope-To: %s\r\n" % (envelope.mail_from, ", ".join(envelope.rcpt_tos))
        if session.authenticated and isinstance(session.auth_data, LoginPassword):
            head += "X-Authenticated-User: %s\r\n" % session.auth_data.login.decode("utf-8", "replace")
        content = envelope.original_content or envelope.content
        with open(name + ".part", "wb") as f:
            f.write(head.encode("utf-8") + (content if isinstance(content, bytes) else content.encode("utf-8")))
        os.rename(name + ".part", name)  # a reader never sees half a message
        return "250 Message accepted for delivery"


def main():
    ap = argparse.ArgumentParser(description="SMTP stand-in keeping mail as .eml files")
    ap.add_argument("folder")
    ap.add_argument("--port", type=int, default=2525)
    ap.add_argument("--bind", default="127.0.0.1")
    ap.add_argument("--user", default="")
    ap.add_argument("--password", default="")
    ap.add_argument("--auth-required", action="store_true")
    args = ap.parse_args()
    os.makedirs(args.folder, exist_ok=True)
    logging.basicConfig(level=logging.WARNING, format="%(asctime)s %(message)s")

    def authenticator(server, session, envelope, mechanism, auth_data):
        ok = (isinstance(auth_data, LoginPassword) and args.user != "" and
              auth_data.login.decode("utf-8", "replace") == args.user and
              auth_data.password.decode("utf-8", "replace") == args.password)
        return AuthResult(success=ok, handled=False, auth_data=auth_data if ok else None)

    kwargs = {"auth_require_tls": False, "auth_required": args.auth_required}
    if args.user:
        kwargs["authenticator"] = authenticator
    controller = Controller(KeepMail(args.folder), hostname=args.bind, port=args.port, **kwargs)
    controller.start()
    print("SMTP stand-in on %s:%d keeping mail in %s%s" % (args.bind, args.port, args.folder,
          (", AUTH as %s%s" % (args.user, " required" if args.auth_required else "")) if args.user else ""), flush=True)
    threading.Event().wait()


if __name__ == "__main__":
    main()
