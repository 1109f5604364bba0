#!/usr/bin/env python3
"""A stand-in for a TalkPanel server, used for running and testing List Desk on this machine;
not the real thing. One account (demo / demo-pass), the pages List Desk uses, state in memory.

    python3 stubs/talkpanel.py [--session-seconds N]

Serves https://localhost:2083 and :2087 with a self-signed certificate for localhost, made on
first start in ~/.cache/talkpanel-stub/ and added to the system trust store.
"""
import argparse, email.parser, email.policy, email.utils, html, os, re, secrets, shutil, ssl
import subprocess, sys, threading, time
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from pathlib import Path
from urllib.parse import parse_qs, quote, urlsplit

E = html.escape
CERT_DIR = os.path.expanduser("~/.cache/talkpanel-stub")
TRUSTED = "/usr/local/share/ca-certificates/talkpanel-localhost.crt"
COOKIE = "tpsession"
LOCK = threading.Lock()                   # held while a request uses the state
SESSIONS = {}                             # cookie -> {"token", "start", "flash"}
LOGIN_TOKEN = secrets.token_urlsafe(24)   # the sign-in form's token
SESSION_SECONDS = 3600
ACCOUNT = {"username": "demo", "password": "demo-pass", "email": "demo@example.com",
           "domains": ["example.com", "example.org"]}
LISTS = {}
_ids = iter(range(1, 1 << 30))
TOOLS = [("Mailing Lists", "?p=lists"), ("Make a New List", "?p=newlist"),
         ("Email Accounts", "?p=email"), ("Backup", "?p=backup"),
         ("Help", "https://docs.example.com/talkpanel/lists")]
JOIN = [("anyone", "Anyone"), ("approval", "Anyone, once a moderator approves"),
        ("invite", "Only people invited")]
POSTING = [("members", "Members"), ("anyone", "Anyone"),
           ("moderated", "Anyone; a moderator approves each")]
PAGES = {"home", "lists", "list", "newlist", "me"}
EMPTY = {"email": "Email Accounts", "backup": "Backup"}


def link(**kw):
    return "?" + "&".join(f"{k}={quote(str(v), safe='@')}" for k, v in kw.items())


def same(a, b):
    return secrets.compare_digest(a.encode(), b.encode())


def field(fid, label, value="", kind="text", after=""):
    return (f'<p><label for="{fid}">{E(label)}</label> <input type="{kind}" id="{fid}" '
            f'name="{fid}" value="{E(value)}">{after}</p>\n')


def box(fid, label, on=False):
    return (f'<p><input type="checkbox" id="{fid}" name="{fid}" value="yes"'
            f'{" checked" if on else ""}> <label for="{fid}">{E(label)}</label></p>\n')


def button(text, do=None):
    name = f' name="do" value="{do}"' if do else ""
    return f'<button type="submit"{name}>{text}</button>'


def table(heads, rows):
    return ("<table><thead><tr>" + "".join(f"<th>{E(h)}</th>" for h in heads)
            + "</tr></thead><tbody>\n" + "\n".join(rows) + "\n</tbody></table>")


def message(frm, subject, date, body):
    return {"id": str(next(_ids)), "from": frm, "subject": subject, "date": date, "body": body}


def make_list(address, owner, description="", members=None):
    LISTS[address] = {"address": address, "owner": owner, "description": description,
                      "archive": True, "join": "approval", "post": "members",
                      "members": members or {}, "waiting": [], "past": []}
    return LISTS[address]


def seed():
    news = make_list("news@example.com", "demo@example.com", "News from Example", {
        "ann@example.net": "Ann Lee", "bob@example.net": "Bob Stone",
        "carla@example.org": "Carla Diaz"})
    news["waiting"].append(message("Dan Moss <dan@example.net>", "Spring open day",
                                   "2026-03-10 08:30", "Is it still on the 21st?\n"))
    news["past"] += [
        message("Demo <demo@example.com>", "Welcome", "2026-01-05 09:00",
                "Hello all,\n\nThis list brings news from Example.\n"),
        message("Ann Lee <ann@example.net>", "New opening hours", "2026-02-02 14:15",
                "From Monday we open at 8 and close at 6.\n")]
    club = make_list("club@example.org", "demo@example.com", "The club's list", {
        "eve@example.com": "Eve Park", "frank@example.org": "Frank Hale"})
    club["waiting"] += [
        message("Gina Roy <gina@example.net>", "Bike for sale", "2026-03-11 17:02", "Blue.\n"),
        message("Eve Park <eve@example.com>", "Saturday ride", "2026-03-12 07:45", "At nine.\n")]
    club["past"].append(message("Frank Hale <frank@example.org>", "Club night moved",
                                "2026-02-20 19:30", "It is on Thursday this month.\n"))


def mbox(lst):
    out = []
    for m in sorted(lst["past"], key=lambda m: m["date"]):
        sender = email.utils.parseaddr(m["from"])[1] or "unknown"
        when = datetime.strptime(m["date"], "%Y-%m-%d %H:%M").replace(tzinfo=timezone.utc)
        out += [f"From {sender} {when.strftime('%a %b %d %H:%M:%S %Y')}",
                f"From: {m['from']}", f"To: {lst['address']}", f"Subject: {m['subject']}",
                f"Date: {email.utils.format_datetime(when)}", ""]
        out += [">" + line if re.match(r">*From ", line) else line
                for line in m["body"].rstrip("\n").split("\n")]
        out.append("")
    return "\n".join(out).encode()


def redirect(location, headers=()):
    return 303, b"", [("Location", location), *headers]


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    timeout = 60

    def log_message(self, fmt, *args):
        sys.stderr.write(f"talkpanel: {fmt % args}\n")

    def do_GET(self):
        self.answer(False)

    def do_POST(self):
        self.answer(True)

    def answer(self, post):
        query = parse_qs(urlsplit(self.path).query, keep_blank_values=True)
        self.q = {k: v[0] for k, v in query.items()}
        self.form, self.files = self.read_body() if post else ({}, {})
        with LOCK:
            code, body, headers = self.route(post)
        self.send_response(code)
        for k, v in headers + [("Content-Length", str(len(body))), ("Cache-Control", "no-store")]:
            self.send_header(k, v)
        self.end_headers()
        self.wfile.write(body)

    def read_body(self):
        data = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        ctype = self.headers.get("Content-Type", "")
        form, files = {}, {}
        if ctype.lower().startswith("multipart/form-data"):
            msg = email.parser.BytesParser(policy=email.policy.HTTP).parsebytes(
                b"Content-Type: " + ctype.encode("latin-1") + b"\r\n\r\n" + data)
            for part in (msg.iter_parts() if msg.is_multipart() else []):
                name = email.utils.collapse_rfc2231_value(
                    part.get_param("name", "", header="content-disposition"))
                payload = part.get_payload(decode=True) or b""
                if part.get_filename() is not None:
                    files.setdefault(name, []).append(payload)
                elif name:
                    form.setdefault(name, payload.decode("utf-8", "replace"))
        else:
            for k, v in parse_qs(data.decode("utf-8", "replace"), keep_blank_values=True).items():
                form[k] = v[0]
        return form, files

    def route(self, post):
        p = self.q.get("p", "home")
        sid = re.search(rf"(?:^|;)\s*{COOKIE}=([^;\s]*)", self.headers.get("Cookie", ""))
        sid = sid and sid.group(1)
        self.s = SESSIONS.get(sid)
        if self.s and time.time() - self.s["start"] > SESSION_SECONDS:
            del SESSIONS[sid]
            self.s = None
        if p == "login":
            return self.login(post, sid)
        if self.s is None:
            return redirect("/?p=login")
        if post:
            if not same(self.form.get("token", ""), self.s["token"]):
                return self.back(self.path[1:] if p in PAGES else "?p=home", "That form had run "
                                 "out, so nothing was changed. Please try again.", True)
            if p == "logout":
                del SESSIONS[sid]
                return redirect("/?p=login",
                                [("Set-Cookie", f"{COOKIE}=; Path=/; HttpOnly; Max-Age=0")])
            handler = getattr(self, "post_" + p, None) if p in PAGES else None
            return handler() if handler else redirect(self.path)
        if p in PAGES:
            return getattr(self, "get_" + p)()
        if p in EMPTY:
            return self.page(EMPTY[p], "<p>Nothing here in this stand-in.</p>")
        return self.page("Not found", "<p>There is no such page.</p>", 404)

    def tok(self):
        value = self.s["token"] if self.s else LOGIN_TOKEN
        return f'<input type="hidden" name="token" value="{E(value)}">'

    def post_form(self, act, inner, extra=""):
        return f'<form method="post" action="{act}"{extra}>{self.tok()}\n{inner}</form>'

    def page(self, title, body, code=200, notes=()):
        msgs, header = list(notes), ""
        if self.s:
            msgs, self.s["flash"] = self.s["flash"] + msgs, []
            header = (f'<header><p>TalkPanel: {E(ACCOUNT["username"])}</p>'
                      + self.post_form("?p=logout", button("Sign out")) + "</header>")
        notices = "".join(f'<p class="msg{" error" if err else ""}">{E(t)}</p>\n'
                          for t, err in msgs)
        doc = (f'<!DOCTYPE html>\n<html lang="en"><head><meta charset="utf-8">'
               f'<title>{E(title)} - TalkPanel</title></head><body>\n{header}\n<main>\n'
               f'<h1>{E(title)}</h1>\n{notices}{body}\n</main>\n</body></html>\n')
        return code, doc.encode(), [("Content-Type", "text/html; charset=utf-8")]

    def back(self, location, text, error=False):
        self.s["flash"].append((text, error))
        return redirect("/" + location)

    def login(self, post, sid):
        self.s, f, error = None, self.form, None
        if post and not same(f.get("token", ""), LOGIN_TOKEN):
            error = "That sign-in form had run out. Please try again."
        elif post and (f.get("username", "").strip() != ACCOUNT["username"]
                       or not same(f.get("password", ""), ACCOUNT["password"])):
            error = "That username or password is not right."
        elif post:
            SESSIONS.pop(sid, None)
            sid = secrets.token_urlsafe(24)
            SESSIONS[sid] = {"token": secrets.token_urlsafe(24), "start": time.time(), "flash": []}
            return redirect("/?p=home", [("Set-Cookie", f"{COOKIE}={sid}; Path=/; HttpOnly; "
                                          "Secure; SameSite=Lax")])
        body = self.post_form("?p=login", field("username", "Username", f.get("username", ""))
                              + field("password", "Password", "", "password")
                              + f"<p>{button('Sign In')}</p>\n")
        return self.page("Sign In to TalkPanel", body, 200, [(error, True)] if error else [])

    def get_home(self):
        q = self.q.get("q", "").strip()
        found = [(n, h) for n, h in TOOLS if q.lower() in n.lower()]
        body = ('<form method="get" action="?p=home"><input type="hidden" name="p" value="home">'
                + field("q", "Find a tool", q, after=" " + button("Search")) + "</form>\n")
        if found:
            body += "<ul>" + "".join(f'<li><a href="{E(h)}">{E(n)}</a></li>'
                                     for n, h in found) + "</ul>"
        else:
            body += f"<p>No tools match &quot;{E(q)}&quot;.</p>"
        return self.page("Tools", body)

    def get_lists(self):
        rows = [f'<tr><td><a href="{E(link(p="list", list=a))}">{E(a)}</a></td>'
                f'<td>{len(L["members"])}</td><td>{len(L["waiting"])}</td></tr>'
                for a, L in sorted(LISTS.items())]
        return self.page("Mailing Lists", table(["Address", "Members", "Waiting"], rows))

    def find_list(self):
        lst = LISTS.get(self.q.get("list", "").strip().lower())
        if lst is None:
            self.s["flash"].append((f'There is no list called "{self.q.get("list", "")}".', True))
        return lst

    def get_list(self):
        L = self.find_list()
        if L is None:
            return redirect("/?p=lists")
        a = L["address"]
        act = E(link(p="list", list=a))
        if "read" in self.q:
            m = next((m for m in L["past"] if m["id"] == self.q["read"]), None)
            if m is None:
                return self.back(link(p="list", list=a), "That message isn't in the archive.", True)
            return self.page(m["subject"], f'<p>From: {E(m["from"])}</p>\n<p>Date: '
                             f'{m["date"]}</p>\n<pre>{E(m["body"])}</pre>\n'
                             f'<p><a href="{act}">Back to {E(a)}</a></p>')
        out = ["<h2>Waiting for a moderator</h2>"]
        if L["waiting"]:
            out.append(table(["From", "Subject", "Date", "Actions"], [
                f'<tr><td>{E(m["from"])}</td><td>{E(m["subject"])}</td><td>{m["date"]}</td>'
                "<td>" + self.post_form(act, f'<input type="hidden" name="id" value="{m["id"]}">'
                                        + button("Approve", "approve") + " "
                                        + button("Reject", "reject")) + "</td></tr>"
                for m in L["waiting"]]))
        else:
            out.append("<p>No messages are waiting.</p>")
        radios = "\n".join(
            f'<input type="radio" id="join-{v}" name="join" value="{v}"'
            f'{" checked" if L["join"] == v else ""}> <label for="join-{v}">{E(t)}</label><br>'
            for v, t in JOIN)
        options = "".join(f'<option value="{v}"{" selected" if L["post"] == v else ""}>{E(t)}'
                          "</option>" for v, t in POSTING)
        out.append("<h2>How people join and post</h2>\n" + self.post_form(act, (
            f"<fieldset><legend>Who may join</legend>\n{radios}\n</fieldset>\n"
            '<p><label for="post">Who may post</label> '
            f'<select id="post" name="post">{options}</select></p>\n'
            f"<p>{button('Save', 'policy')}</p>\n")))
        find = self.q.get("find", "").strip()
        members = [(m, n) for m, n in sorted(L["members"].items())
                   if find.lower() in m.lower() or find.lower() in n.lower()]
        out.append("<h2>Members</h2>")
        if find:
            out.append(f'<p>{len(members)} member{"" if len(members) == 1 else "s"} found for '
                       f'&quot;{E(find)}&quot;.</p>')
        out.append(table(["Address", "Name", "Actions"], [
            f"<tr><td>{E(m)}</td><td>{E(n)}</td><td>" + self.post_form(
                act, f'<input type="hidden" name="address" value="{E(m)}">'
                + button("Remove", "remove")) + "</td></tr>" for m, n in members]))
        out.append(f'<form method="get" action="{act}"><input type="hidden" name="p" value="list">'
                   f'<input type="hidden" name="list" value="{E(a)}">'
                   + field("find", "Find a member", find, after=" " + button("Find")) + "</form>")
        out.append(self.post_form(act, (
            '<p><label for="addresses">Addresses to add, one a line</label><br>'
            '<textarea id="addresses" name="addresses" rows="4"></textarea></p>\n'
            + field("file", "A text file of addresses, one a line", "", "file")
            + box("welcome", "Send a welcome message", True)
            + f"<p>{button('Add', 'add')}</p>\n"), ' enctype="multipart/form-data"'))
        out.append("<h2>Settings</h2>\n" + self.post_form(act, (
            field("description", "Description", L["description"])
            + box("archive", "Keep an archive", L["archive"])
            + f"<p>{button('Save', 'settings')}</p>\n")))
        out.append("<h2>Past messages</h2>")
        past = sorted(L["past"], key=lambda m: m["date"], reverse=True)
        out.append("<ul>" + "".join(
            f'<li><a href="{E(link(p="list", list=a, read=m["id"]))}">{E(m["subject"])}</a>'
            f' &mdash; {E(m["from"])}, {m["date"]}</li>' for m in past) + "</ul>"
                   if past else "<p>There are no past messages.</p>")
        out.append(self.post_form(act, button("Download the archive", "download")))
        out.append("<h2>Remove this list</h2>\n" + self.post_form(act, (
            box("confirm", "Yes, remove this list and its members")
            + f"<p>{button('Remove', 'delete')}</p>\n")))
        return self.page(a, "\n".join(o for o in out if o))

    def post_list(self):
        L = self.find_list()
        if L is None:
            return redirect("/?p=lists")
        a, f, do = L["address"], self.form, self.form.get("do", "")
        here = link(p="list", list=a)
        if do in ("approve", "reject"):
            m = next((m for m in L["waiting"] if m["id"] == f.get("id")), None)
            if m is None:
                return self.back(here, "That message is no longer waiting.", True)
            L["waiting"].remove(m)
            if do == "reject":
                return self.back(here, f'Rejected "{m["subject"]}".')
            L["past"].append(m)
            return self.back(here, f'Approved "{m["subject"]}". It is now in the past messages.')
        if do == "policy":
            if f.get("join") not in dict(JOIN) or f.get("post") not in dict(POSTING):
                return self.back(here, "Choose who may join and who may post.", True)
            L["join"], L["post"] = f["join"], f["post"]
            return self.back(here, "How people join and post was saved.")
        if do == "remove":
            m = f.get("address", "")
            if L["members"].pop(m, None) is None:
                return self.back(here, f"{m} isn't a member of {a}.", True)
            return self.back(here, f"{m} was removed from {a}.")
        if do == "add":
            return self.add_members(L, here)
        if do == "settings":
            L["description"], L["archive"] = f.get("description", "").strip(), "archive" in f
            return self.back(here, "Settings saved.")
        if do == "download":
            return 200, mbox(L), [("Content-Type", "application/mbox"),
                                  ("Content-Disposition", f'attachment; filename="{a}.mbox"')]
        if do == "delete" and "confirm" not in f:
            return self.back(here, "Tick the box to remove the list. Nothing was removed.", True)
        if do == "delete":
            del LISTS[a]
            return self.back("?p=lists", f"{a} was removed.")
        return self.back(here, "Nothing was done.", True)

    def add_members(self, L, here):
        text = self.form.get("addresses", "") + "".join(
            "\n" + data.decode("utf-8-sig", "replace") for data in self.files.get("file", []))
        lines = [x.strip() for x in text.splitlines() if x.strip()]
        bad = [x for x in lines if "@" not in email.utils.parseaddr(x)[1]]
        if bad or not lines:
            return self.back(here, "Nothing was added. Not email addresses: " + ", ".join(bad)
                             if bad else "Give at least one address, or a file of them.", True)
        added = 0
        for name, addr in map(email.utils.parseaddr, lines):
            if addr.lower() not in L["members"]:
                L["members"][addr.lower()], added = name, added + 1
        welcome = " Welcome messages were sent." if added and "welcome" in self.form else ""
        return self.back(here, f"{added} added, {len(lines) - added} already members.{welcome}")

    def get_newlist(self):
        d = self.q.get("domain", "").strip().lower()
        if not d:
            return self.page("Make a New List", "<p>Choose a domain:</p>\n<ul>"
                             + "".join(f'<li><a href="{E(link(p="newlist", domain=x))}">'
                                       f"{E(x)}</a></li>" for x in ACCOUNT["domains"]) + "</ul>")
        if d not in ACCOUNT["domains"]:
            return self.back("?p=newlist", f"{d} isn't one of your domains.", True)
        body = ("<h2>Add a mailing list</h2>\n" + self.post_form(
                    E(link(p="newlist", domain=d)),
                    field("name", f"List name (before @{d})")
                    + field("owner", "Owner's email", ACCOUNT["email"], "email")
                    + field("password", "Password", "", "password") + f"<p>{button('Add')}</p>\n"))
        return self.page("Make a New List", body)

    def post_newlist(self):
        d = self.q.get("domain", "").strip().lower()
        if d not in ACCOUNT["domains"]:
            return self.back("?p=newlist", f"{d} isn't one of your domains.", True)
        here = link(p="newlist", domain=d)
        name = self.form.get("name", "").strip().lower().removesuffix("@" + d)
        owner = self.form.get("owner", "").strip() or ACCOUNT["email"]
        if not re.fullmatch(r"[a-z0-9][a-z0-9._-]*", name):
            return self.back(here, "Name the list with letters, digits, dots and dashes.", True)
        if f"{name}@{d}" in LISTS:
            return self.back(here, f"{name}@{d} already exists. Choose another name.", True)
        make_list(f"{name}@{d}", owner)
        return self.back(link(p="list", list=f"{name}@{d}"), f"{name}@{d} was made.")

    def get_me(self):
        return self.page("Password and Contact Information", self.post_form("?p=me", (
            field("email", "Contact email", ACCOUNT["email"], "email")
            + field("password", "New password (leave empty to keep yours)", "", "password")
            + field("password2", "New password again", "", "password")
            + f"<p>{button('Save')}</p>\n")))

    def post_me(self):
        mail, pw = self.form.get("email", "").strip(), self.form.get("password", "")
        if "@" not in mail:
            return self.back("?p=me", "Give a contact email. Nothing was changed.", True)
        if pw != self.form.get("password2", ""):
            return self.back("?p=me", "The new passwords differ. Nothing was changed.", True)
        ACCOUNT["email"], ACCOUNT["password"] = mail, pw or ACCOUNT["password"]
        return self.back("?p=me", "Saved." + (" Your password has changed." if pw else ""))


class Server(ThreadingHTTPServer):
    def handle_error(self, request, client_address):
        sys.stderr.write(f"talkpanel: {client_address[0]}: {sys.exc_info()[1]!r}\n")


def ensure_cert():
    """The self-signed certificate for localhost, made once and trusted."""
    os.makedirs(CERT_DIR, exist_ok=True)
    crt, key = os.path.join(CERT_DIR, "localhost.crt"), os.path.join(CERT_DIR, "localhost.key")
    if not (os.path.exists(crt) and os.path.exists(key)):
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "825",
                        "-subj", "/CN=localhost", "-keyout", key, "-out", crt,
                        "-addext", "subjectAltName=DNS:localhost",
                        "-addext", "keyUsage=critical,digitalSignature,keyEncipherment,keyCertSign",
                        "-addext", "extendedKeyUsage=serverAuth"], check=True, capture_output=True)
        os.chmod(key, 0o600)
    if not os.path.exists(TRUSTED) or Path(TRUSTED).read_bytes() != Path(crt).read_bytes():
        try:
            os.makedirs(os.path.dirname(TRUSTED), exist_ok=True)
            shutil.copyfile(crt, TRUSTED)
            subprocess.run(["update-ca-certificates"], check=True, stdout=subprocess.DEVNULL)
        except (OSError, subprocess.CalledProcessError) as e:
            sys.stderr.write(f"talkpanel: couldn't trust {crt}: {e}\n")
    return crt, key


def main():
    global SESSION_SECONDS
    ap = argparse.ArgumentParser(description=__doc__.split(";")[0])
    ap.add_argument("--session-seconds", type=int, default=3600, metavar="N",
                    help="sessions end N seconds after sign-in (default 3600)")
    SESSION_SECONDS = ap.parse_args().session_seconds
    crt, key = ensure_cert()
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.load_cert_chain(crt, key)
    seed()
    for port in (2083, 2087):
        srv = Server(("127.0.0.1", port), Handler)
        # The handshake is done in the request's own thread.
        srv.socket = ctx.wrap_socket(srv.socket, server_side=True, do_handshake_on_connect=False)
        threading.Thread(target=srv.serve_forever, daemon=True).start()
    print("talkpanel stand-in ready on https://localhost:2083 and :2087", flush=True)
    try:
        threading.Event().wait()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
