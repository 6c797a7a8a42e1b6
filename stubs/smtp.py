#!/usr/bin/env python3
"""Stand-in (stubs/): an SMTP server on loopback for MailService (MailKit). It keeps every message it
receives: one file <dossier>/<time>-<n>.eml each, the message as sent, headed by the envelope lines
Return-Path and Delivered-To (and X-Auth-User when the client logged in). EHLO/HELO, AUTH PLAIN/LOGIN
(any user, or only --compte USER:PASSWORD when given), MAIL, RCPT, DATA, RSET, NOOP, QUIT; no TLS, so in
Réglages › E-mail: host 127.0.0.1, this port, SSL off (POST /api/email/reglages).
Usage: smtp.py --port N --dossier DIR [--compte USER:PASSWORD]"""
import argparse, asyncio, base64, os, re, time

state = {"n": 0}


async def session(reader, writer, o):
    async def say(line):
        writer.write((line + "\r\n").encode())
        await writer.drain()

    async def line():
        data = await reader.readline()
        if not data:
            raise ConnectionError
        return data.decode("utf-8", "replace").rstrip("\r\n")

    def check(user, password):
        return o.compte is None or o.compte == f"{user}:{password}"

    sender, rcpts, user = None, [], None
    await say("220 127.0.0.1 ESMTP Evsaria stand-in")
    try:
        while True:
            cmd = await line()
            verb = cmd.split(" ", 1)[0].upper()
            arg = cmd[len(verb):].strip()
            if verb == "EHLO":
                await say("250-127.0.0.1")
                await say("250-8BITMIME")
                await say("250-SMTPUTF8")
                await say("250-SIZE 52428800")
                await say("250 AUTH PLAIN LOGIN")
            elif verb == "HELO":
                await say("250 127.0.0.1")
            elif verb == "AUTH":
                mech, _, first = arg.partition(" ")
                if mech.upper() == "PLAIN":
                    if not first:
                        await say("334 ")
                        first = await line()
                    _, u, p = base64.b64decode(first).decode("utf-8", "replace").split("\0", 2)
                elif mech.upper() == "LOGIN":
                    if not first:
                        await say("334 VXNlcm5hbWU6")
                        first = await line()
                    u = base64.b64decode(first).decode("utf-8", "replace")
                    await say("334 UGFzc3dvcmQ6")
                    p = base64.b64decode(await line()).decode("utf-8", "replace")
                else:
                    await say("504 5.5.4 Unrecognized authentication type")
                    continue
                if check(u, p):
                    user = u
                    await say("235 2.7.0 Authentication successful")
                else:
                    await say("535 5.7.8 Authentication credentials invalid")
            elif verb == "MAIL":
                m = re.match(r"(?i)FROM:\s*<([^>]*)>", arg)
                if not m:
                    await say("501 5.5.4 Syntax: MAIL FROM:<address>")
                    continue
                if o.compte is not None and user is None:
                    await say("530 5.7.0 Authentication required")
                    continue
                sender, rcpts = m.group(1), []
                await say("250 2.1.0 OK")
            elif verb == "RCPT":
                m = re.match(r"(?i)TO:\s*<([^>]+)>", arg)
                if sender is None:
                    await say("503 5.5.1 MAIL first")
                elif not m:
                    await say("501 5.5.4 Syntax: RCPT TO:<address>")
                else:
                    rcpts.append(m.group(1))
                    await say("250 2.1.5 OK")
            elif verb == "DATA":
                if not rcpts:
                    await say("503 5.5.1 RCPT first")
                    continue
                await say("354 End data with <CR><LF>.<CR><LF>")
                body = []
                while True:
                    data = await reader.readline()
                    if not data:
                        raise ConnectionError
                    if data in (b".\r\n", b".\n"):
                        break
                    body.append(data[1:] if data.startswith(b"..") else data)
                state["n"] += 1
                name = f"{time.strftime('%Y%m%d-%H%M%S')}-{os.getpid()}-{state['n']:04d}.eml"
                head = f"Return-Path: <{sender}>\r\n" + "".join(f"Delivered-To: {r}\r\n" for r in rcpts)
                if user is not None:
                    head += f"X-Auth-User: {user}\r\n"
                tmp = os.path.join(o.dossier, "." + name)
                with open(tmp, "wb") as f:
                    f.write(head.encode() + b"".join(body))
                os.replace(tmp, os.path.join(o.dossier, name))
                sender, rcpts = None, []
                await say(f"250 2.0.0 OK queued as {name}")
            elif verb == "RSET":
                sender, rcpts = None, []
                await say("250 2.0.0 OK")
            elif verb == "NOOP":
                await say("250 2.0.0 OK")
            elif verb == "QUIT":
                await say("221 2.0.0 Bye")
                break
            else:
                await say("502 5.5.2 Command not recognized")
    except (ConnectionError, ValueError):
        pass
    finally:
        writer.close()


async def main(o):
    server = await asyncio.start_server(lambda r, w: session(r, w, o), "127.0.0.1", o.port)
    async with server:
        await server.serve_forever()


if __name__ == "__main__":
    a = argparse.ArgumentParser()
    a.add_argument("--port", type=int, required=True)
    a.add_argument("--dossier", required=True)
    a.add_argument("--compte")
    o = a.parse_args()
    os.makedirs(o.dossier, exist_ok=True)
    asyncio.run(main(o))
