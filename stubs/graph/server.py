#!/usr/bin/python3
# Stand-in for Microsoft Entra ID sign-in (login.microsoftonline.com) and Microsoft Graph v1.0
# (graph.microsoft.com), for tests and runs on this machine only. It answers the OAuth2
# client-credentials token request (client secret or client certificate assertion) with the
# AADSTS error bodies the identity library reads, the instance-discovery and openid-configuration
# requests made before it, and the Graph v1.0 reads that zentenix.lapsui.entra makes (groups,
# group members cast to devices, devices, users, owned devices, administrative units,
# deviceLocalCredentials, BitLocker recovery keys) with $filter/$search/$select/$expand/$top/
# $orderby/$count and @odata.nextLink paging, from the JSON data file it is given (data.json).
# Python 3 stdlib plus Debian's python3-cryptography (signature check of certificate assertions).
import argparse
import base64
import datetime
import hashlib
import hmac
import json
import os
import re
import secrets
import socket
import ssl
import sys
import threading
import time
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, quote, unquote, urlsplit

from cryptography import x509
from cryptography.exceptions import InvalidSignature
from cryptography.hazmat.primitives import hashes
from cryptography.hazmat.primitives.asymmetric import padding

GRAPH_RESOURCES = ("https://graph.microsoft.com", "https://graph.microsoft.com/",
                   "00000003-0000-0000-c000-000000000000")
ASSERTION_TYPE = "urn:ietf:params:oauth:client-assertion-type:jwt-bearer"
ODATA_TYPES = {"device": "#microsoft.graph.device", "user": "#microsoft.graph.user",
               "group": "#microsoft.graph.group", "administrativeUnit": "#microsoft.graph.administrativeUnit"}
# Kept back from every answer: links between objects and the secrets only given on request.
HIDDEN = {"members", "registeredOwners", "registeredUsers", "password", "key", "_type"}


def b64url_decode(text):
    return base64.urlsafe_b64decode(text + "=" * (-len(text) % 4))


def b64url(data):
    return base64.urlsafe_b64encode(data).rstrip(b"=").decode()


def now_utc():
    return datetime.datetime.now(datetime.timezone.utc)


class GraphError(Exception):
    def __init__(self, status, code, message):
        super().__init__(message)
        self.status, self.code, self.message = status, code, message


class Directory:
    """The tenant's objects, loaded from the data file."""

    def __init__(self, path):
        with open(path, encoding="utf-8") as f:
            data = json.load(f)
        base = os.path.dirname(os.path.abspath(path))
        self.tenant_id = data["tenantId"].lower()
        self.page_size = int(data.get("pageSize", 100))
        self.apps = {}
        for app in data.get("apps", []):
            certs = []
            for name in app.get("certificates", []):
                cert_path = os.path.join(base, name)
                if os.path.exists(cert_path):
                    with open(cert_path, "rb") as f:
                        certs.append(x509.load_pem_x509_certificate(f.read()))
                else:
                    log("certificate %s of app %s not found, skipped" % (cert_path, app["clientId"]))
            self.apps[app["clientId"].lower()] = dict(app, certs=certs)
        self.objects = {}
        for kind, key in (("group", "groups"), ("device", "devices"), ("user", "users"),
                          ("administrativeUnit", "administrativeUnits")):
            for item in data.get(key, []):
                self.objects[item["id"].lower()] = dict(item, _type=kind)
        self.laps = [dict(c) for c in data.get("deviceLocalCredentials", [])]
        for info in self.laps:
            for cred in info.get("credentials", []):
                cred["passwordBase64"] = base64.b64encode(cred["password"].encode("utf-8")).decode()
        self.keys = [dict(k) for k in data.get("bitlockerRecoveryKeys", [])]

    def of_type(self, kind):
        return [o for o in self.objects.values() if o["_type"] == kind]

    def get(self, kind, key):
        key = unquote(key)
        m = re.fullmatch(r"\(deviceId='(.*)'\)", key)
        for o in self.of_type(kind):
            if m and kind == "device":
                if (o.get("deviceId") or "").lower() == m.group(1).lower():
                    return o
            elif key.lower() in (o["id"].lower(), (o.get("userPrincipalName") or "").lower()):
                return o
            elif kind == "device" and key.lower() == (o.get("deviceId") or "").lower():
                return o
        raise GraphError(404, "Request_ResourceNotFound",
                         "Resource '%s' does not exist or one of its queried reference-property objects are not present." % key)

    def refs(self, ids):
        return [self.objects[i.lower()] for i in ids if i.lower() in self.objects]


# ---------------------------------------------------------------- OData query options

TOKEN_RE = re.compile(r"\s*(?:(?P<str>'(?:[^']|'')*')|(?P<num>-?\d+(?:\.\d+)?)|(?P<punc>[(),])|(?P<word>[A-Za-z_$][\w./$]*))")


def tokenize(text):
    pos, out = 0, []
    text = text.strip()
    while pos < len(text):
        m = TOKEN_RE.match(text, pos)
        if not m or m.end() == pos:
            raise GraphError(400, "BadRequest", "Invalid filter clause: syntax error at position %d in '%s'." % (pos, text))
        pos = m.end()
        kind = m.lastgroup
        value = m.group(kind)
        if kind == "str":
            value = value[1:-1].replace("''", "'")
        out.append((kind, value))
    return out


def prop(entity, name):
    for k, v in entity.items():
        if k.lower() == name.lower() and k not in HIDDEN:
            return v
    if name.lower() in ("id", "displayname"):
        return None
    raise GraphError(400, "Request_UnsupportedQuery", "Invalid filter clause: unsupported property '%s'." % name)


def norm(v):
    return v.lower() if isinstance(v, str) else v


class FilterParser:
    """$filter with eq/ne/gt/ge/lt/le, and/or/not, brackets, startswith/endswith/contains."""
    COMPARE = {"eq": lambda a, b: a == b, "ne": lambda a, b: a != b,
               "gt": lambda a, b: a is not None and b is not None and a > b,
               "ge": lambda a, b: a is not None and b is not None and a >= b,
               "lt": lambda a, b: a is not None and b is not None and a < b,
               "le": lambda a, b: a is not None and b is not None and a <= b}
    FUNCS = {"startswith": lambda a, b: isinstance(a, str) and a.startswith(b),
             "endswith": lambda a, b: isinstance(a, str) and a.endswith(b),
             "contains": lambda a, b: isinstance(a, str) and b in a}

    def __init__(self, text):
        self.tokens, self.i = tokenize(text), 0
        self.fn = self.expr()
        if self.i != len(self.tokens):
            raise GraphError(400, "BadRequest", "Invalid filter clause: unexpected '%s'." % self.tokens[self.i][1])

    def peek(self, word=None):
        if self.i >= len(self.tokens):
            return None
        tok = self.tokens[self.i]
        if word is None or (tok[0] in ("word", "punc") and tok[1].lower() == word):
            return tok
        return None

    def take(self, word=None):
        tok = self.peek(word)
        if tok is None:
            raise GraphError(400, "BadRequest", "Invalid filter clause: expected %s." % (word or "more"))
        self.i += 1
        return tok

    def expr(self):
        left = self.and_expr()
        while self.peek("or"):
            self.take()
            right, l0 = self.and_expr(), left
            left = lambda e, l0=l0, r=right: l0(e) or r(e)
        return left

    def and_expr(self):
        left = self.unary()
        while self.peek("and"):
            self.take()
            right, l0 = self.unary(), left
            left = lambda e, l0=l0, r=right: l0(e) and r(e)
        return left

    def unary(self):
        if self.peek("not"):
            self.take()
            inner = self.unary()
            return lambda e: not inner(e)
        if self.peek("("):
            self.take()
            inner = self.expr()
            self.take(")")
            return inner
        left = self.operand()
        tok = self.peek()
        if tok and tok[0] == "word" and tok[1].lower() in self.COMPARE:
            self.take()
            right, cmp = self.operand(), self.COMPARE[tok[1].lower()]
            return lambda e: cmp(norm(left(e)), norm(right(e)))
        return lambda e: bool(left(e))

    def operand(self):
        kind, value = self.take()
        if kind == "str":
            return lambda e: value
        if kind == "num":
            n = float(value) if "." in value else int(value)
            return lambda e: n
        if kind != "word":
            raise GraphError(400, "BadRequest", "Invalid filter clause: unexpected '%s'." % value)
        low = value.lower()
        if low in ("true", "false", "null"):
            const = {"true": True, "false": False, "null": None}[low]
            return lambda e: const
        if low in self.FUNCS and self.peek("("):
            self.take("(")
            a = self.operand()
            self.take(",")
            b = self.operand()
            self.take(")")
            f = self.FUNCS[low]
            return lambda e: f(norm(a(e)), norm(b(e)))
        return lambda e: prop(e, value)


def split_top(text):
    """Splits a comma list, leaving commas inside brackets alone."""
    parts, depth, cur = [], 0, ""
    for ch in text:
        if ch == "," and depth == 0:
            parts.append(cur.strip())
            cur = ""
            continue
        depth += (ch == "(") - (ch == ")")
        cur += ch
    if cur.strip():
        parts.append(cur.strip())
    return parts


def search_matches(entity, search):
    """$search "property:text" terms (joined by AND or OR): a word of the property starts with the text."""
    terms = re.findall(r'"([^"]*)"', search)
    if not terms:
        raise GraphError(400, "BadRequest", "Syntax error: the $search value must be in double quotes.")
    results = []
    for term in terms:
        if ":" not in term:
            raise GraphError(400, "BadRequest", "Unrecognized $search term '%s': use \"property:value\"." % term)
        name, text = term.split(":", 1)
        value, text = prop(entity, name.strip()), text.lower()
        words = [value.lower()] + re.split(r"[\s\-_.@]+", value.lower()) if isinstance(value, str) else []
        results.append(any(w.startswith(text) for w in words))
    return any(results) if re.search(r'"\s+OR\s+"', search) else all(results)


def project(entity, select, expand=None, directory=None):
    """The entity as Graph returns it: @odata.type, id and the selected (or all plain) properties."""
    out = {"@odata.type": ODATA_TYPES.get(entity.get("_type"), entity.get("@odata.type"))} if entity.get("_type") else {}
    if select:
        out["id"] = entity["id"]
        for name in select:
            for k, v in entity.items():
                if k.lower() == name.lower() and k not in HIDDEN:
                    out[k] = v
    else:
        out.update({k: v for k, v in entity.items() if k not in HIDDEN})
    for nav in expand or []:
        if nav.lower() in ("registeredusers", "registeredowners", "members"):
            key = {"registeredusers": "registeredUsers", "registeredowners": "registeredOwners", "members": "members"}[nav.lower()]
            out[key] = [project(o, ["id", "displayName", "mail", "userPrincipalName", "deviceId"]) for o in directory.refs(entity.get(key, []))]
        else:
            raise GraphError(400, "BadRequest", "Could not find a property named '%s' on type '%s'." % (nav, out.get("@odata.type")))
    return out


# ---------------------------------------------------------------- HTTP

def log(text):
    sys.stderr.write("%s %s\n" % (time.strftime("%Y-%m-%d %H:%M:%S"), text))
    sys.stderr.flush()


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    server_version = "GraphStandIn/1.0"

    def log_message(self, fmt, *args):
        log("%s %s" % (self.client_address[0], fmt % args))

    def send_body(self, status, body, content_type="application/json; charset=utf-8", headers=None):
        data = body if isinstance(body, bytes) else (json.dumps(body).encode("utf-8") if not isinstance(body, str) else body.encode("utf-8"))
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.send_header("request-id", str(uuid.uuid4()))
        for k, v in (headers or {}).items():
            self.send_header(k, v)
        self.end_headers()
        self.wfile.write(data)

    def do_CONNECT(self):
        # Web proxy use: the client tunnels TLS to graph.microsoft.com (or the sign-in host) through us.
        self.send_response(200, "Connection established")
        self.end_headers()
        self.wfile.flush()
        tls = self.server.tls_context.wrap_socket(self.connection, server_side=True)
        Handler(tls, self.client_address, self.server)
        self.close_connection = True

    def do_GET(self):
        self.dispatch("GET")

    def do_POST(self):
        self.dispatch("POST")

    def dispatch(self, method):
        url = urlsplit(self.path)
        path = url.path
        try:
            if path.startswith("/v1.0/"):
                self.graph(method, path[len("/v1.0/"):], url.query)
            else:
                self.login(method, path, url.query)
        except GraphError as e:
            self.send_body(e.status, {"error": {"code": e.code, "message": e.message, "innerError": {
                "date": now_utc().strftime("%Y-%m-%dT%H:%M:%S"), "request-id": str(uuid.uuid4()),
                "client-request-id": self.headers.get("client-request-id", str(uuid.uuid4()))}}})
        except Exception as e:  # a fault of the stand-in itself
            log("error: %r" % e)
            self.send_body(500, {"error": {"code": "InternalServerError", "message": str(e)}})

    # ------------------------------------------------------------ sign-in (Entra ID)

    def host(self):
        return self.headers.get("Host", "login.microsoftonline.com")

    def login(self, method, path, query):
        directory = self.server.directory
        parts = [p for p in path.split("/") if p]
        if method == "GET" and parts[-2:] == ["discovery", "instance"]:
            q = parse_qs(query)
            endpoint = q.get("authorization_endpoint", ["https://%s/common/oauth2/v2.0/authorize" % self.host()])[0]
            tenant = (urlsplit(endpoint).path.split("/") + ["", ""])[1] or "common"
            host = urlsplit(endpoint).netloc or self.host()
            return self.send_body(200, {
                "tenant_discovery_endpoint": "https://%s/%s/v2.0/.well-known/openid-configuration" % (host, tenant),
                "api-version": "1.1",
                "metadata": [{"preferred_network": host, "preferred_cache": host,
                              "aliases": [host, "login.windows.net", "login.microsoft.com", "sts.windows.net"]}]})
        if method == "GET" and path.endswith("/.well-known/openid-configuration") and parts:
            tenant = parts[0]
            if tenant.lower() not in (directory.tenant_id, "common", "organizations"):
                return self.aad_error(400, "invalid_tenant", 90002, "Tenant '%s' not found. Check to make sure you have the correct tenant ID and are signing into the correct cloud." % tenant)
            base = "https://%s/%s" % (self.host(), directory.tenant_id)
            return self.send_body(200, {
                "issuer": "https://login.microsoftonline.com/%s/v2.0" % directory.tenant_id,
                "authorization_endpoint": base + "/oauth2/v2.0/authorize",
                "token_endpoint": base + "/oauth2/v2.0/token",
                "device_authorization_endpoint": base + "/oauth2/v2.0/devicecode",
                "end_session_endpoint": base + "/oauth2/v2.0/logout",
                "jwks_uri": "https://%s/%s/discovery/v2.0/keys" % (self.host(), directory.tenant_id),
                "response_types_supported": ["code", "id_token", "code id_token", "id_token token"],
                "subject_types_supported": ["pairwise"],
                "id_token_signing_alg_values_supported": ["RS256"],
                "token_endpoint_auth_methods_supported": ["client_secret_post", "private_key_jwt", "client_secret_basic"],
                "scopes_supported": ["openid", "profile", "email", "offline_access"],
                "tenant_region_scope": "EU", "cloud_instance_name": "microsoftonline.com"})
        if method == "POST" and len(parts) == 4 and parts[1:] == ["oauth2", "v2.0", "token"]:
            return self.token(parts[0])
        raise GraphError(404, "NotFound", "No such endpoint: %s %s" % (method, path))

    def aad_error(self, status, error, code, description):
        stamp = now_utc().strftime("%Y-%m-%d %H:%M:%SZ")
        trace, corr = str(uuid.uuid4()), str(uuid.uuid4())
        self.send_body(status, {
            "error": error,
            "error_description": "AADSTS%d: %s Trace ID: %s Correlation ID: %s Timestamp: %s" % (code, description, trace, corr, stamp),
            "error_codes": [code], "timestamp": stamp, "trace_id": trace, "correlation_id": corr,
            "error_uri": "https://login.microsoftonline.com/error?code=%d" % code})

    def token(self, tenant):
        directory = self.server.directory
        length = int(self.headers.get("Content-Length") or 0)
        form = {k: v[0] for k, v in parse_qs(self.rfile.read(length).decode("utf-8"), keep_blank_values=True).items()}
        if tenant.lower() != directory.tenant_id:
            return self.aad_error(400, "invalid_request", 90002, "Tenant '%s' not found. Check to make sure you have the correct tenant ID and are signing into the correct cloud." % tenant)
        if form.get("grant_type") != "client_credentials":
            return self.aad_error(400, "unsupported_grant_type", 70003, "The app requested an unsupported grant type '%s'." % form.get("grant_type"))
        client_id = form.get("client_id", "").lower()
        if "client_assertion" in form and not client_id:
            try:
                client_id = json.loads(b64url_decode(form["client_assertion"].split(".")[1])).get("sub", "").lower()
            except Exception:
                pass
        app = directory.apps.get(client_id)
        if app is None:
            return self.aad_error(400, "unauthorized_client", 700016, "Application with identifier '%s' was not found in the directory '%s'. This can happen if the application has not been installed by the administrator of the tenant or consented to by any user in the tenant. You may have sent your authentication request to the wrong tenant." % (form.get("client_id"), tenant))
        scopes = [s for s in form.get("scope", "").split() if s not in ("openid", "profile", "offline_access")]
        if len(scopes) != 1 or not scopes[0].endswith("/.default"):
            return self.aad_error(400, "invalid_scope", 1002012, "The provided value for scope %s is not valid. Client credential flows must have a scope value with /.default suffixed to the resource identifier (application ID URI)." % form.get("scope", ""))
        resource = scopes[0][:-len("/.default")]
        if resource not in GRAPH_RESOURCES:
            return self.aad_error(400, "invalid_resource", 500011, "The resource principal named %s was not found in the tenant named %s. This can happen if the application has not been installed by the administrator of the tenant or consented to by any user in the tenant. You might have sent your authentication request to the wrong tenant." % (resource, tenant))
        if "client_secret" in form:
            if not any(hmac.compare_digest(form["client_secret"].encode(), s.encode()) for s in app.get("secrets", [])):
                return self.aad_error(401, "invalid_client", 7000215, "Invalid client secret provided. Ensure the secret being sent in the request is the client secret value, not the client secret ID, for a secret added to app '%s'." % app["clientId"])
        elif "client_assertion" in form:
            if form.get("client_assertion_type") != ASSERTION_TYPE:
                return self.aad_error(400, "invalid_request", 50027, "The client_assertion_type must be %s." % ASSERTION_TYPE)
            problem = self.check_assertion(form["client_assertion"], app, tenant)
            if problem:
                return self.aad_error(401, "invalid_client", problem[0], problem[1])
        else:
            return self.aad_error(401, "invalid_client", 7000218, "The request body must contain the following parameter: 'client_assertion' or 'client_secret'.")
        issued = int(time.time())
        claims = {"aud": "https://graph.microsoft.com", "iss": "https://sts.windows.net/%s/" % directory.tenant_id,
                  "iat": issued, "nbf": issued, "exp": issued + 3600, "appid": app["clientId"],
                  "app_displayname": app.get("displayName"), "tid": directory.tenant_id, "idtyp": "app",
                  "roles": app.get("roles", []), "oid": str(uuid.uuid5(uuid.NAMESPACE_OID, app["clientId"]))}
        head = b64url(json.dumps({"typ": "JWT", "alg": "HS256"}).encode())
        body = b64url(json.dumps(claims).encode())
        sig = b64url(hmac.new(self.server.token_key, ("%s.%s" % (head, body)).encode(), hashlib.sha256).digest())
        self.send_body(200, {"token_type": "Bearer", "expires_in": 3599, "ext_expires_in": 3599,
                             "access_token": "%s.%s.%s" % (head, body, sig)})

    def check_assertion(self, assertion, app, tenant):
        """A JWT signed with the private key of a certificate registered for the app."""
        try:
            head_b64, body_b64, sig_b64 = assertion.split(".")
            header, claims = json.loads(b64url_decode(head_b64)), json.loads(b64url_decode(body_b64))
            signature = b64url_decode(sig_b64)
        except Exception:
            return 50012, "Client assertion is not a well-formed JWT."
        if claims.get("iss", "").lower() != app["clientId"].lower() or claims.get("sub", "").lower() != app["clientId"].lower():
            return 700021, "Client assertion application identifier doesn't match 'client_id' parameter."
        aud = claims.get("aud", "")
        if tenant.lower() not in aud.lower() or "login." not in aud.lower():
            return 700212, "No matching federated identity record found for presented assertion audience '%s'." % aud
        if claims.get("exp", 0) < time.time() - 300 or claims.get("nbf", 0) > time.time() + 300:
            return 700024, "Client assertion is not within its valid time range."
        certs = app["certs"]
        if "x5t" in header or "x5t#S256" in header:
            def thumb(c):
                return b64url(c.fingerprint(hashes.SHA1())), b64url(c.fingerprint(hashes.SHA256()))
            certs = [c for c in certs if header.get("x5t") in thumb(c) or header.get("x5t#S256") in thumb(c)]
            if not certs:
                return 700027, "The certificate with identifier used to sign the client assertion is not registered on application. [Reason - The key was not found.]"
        alg = header.get("alg")
        if alg not in ("RS256", "PS256"):
            return 5002738, "Invalid JWT token. '%s' is not a supported signature algorithm." % alg
        pad = padding.PKCS1v15() if alg == "RS256" else padding.PSS(mgf=padding.MGF1(hashes.SHA256()), salt_length=padding.PSS.AUTO)
        for cert in certs:
            try:
                cert.public_key().verify(signature, ("%s.%s" % (head_b64, body_b64)).encode(), pad, hashes.SHA256())
                return None
            except InvalidSignature:
                continue
        return 700027, "Client assertion failed signature validation."

    # ------------------------------------------------------------ Microsoft Graph

    def check_token(self):
        auth = self.headers.get("Authorization", "")
        if not auth.startswith("Bearer "):
            raise GraphError(401, "InvalidAuthenticationToken", "Access token is empty.")
        try:
            head, body, sig = auth[7:].strip().split(".")
            good = hmac.compare_digest(b64url(hmac.new(self.server.token_key, ("%s.%s" % (head, body)).encode(), hashlib.sha256).digest()), sig)
            claims = json.loads(b64url_decode(body))
        except Exception:
            raise GraphError(401, "InvalidAuthenticationToken", "IDX14100: JWT is not well formed.")
        if not good:
            raise GraphError(401, "InvalidAuthenticationToken", "Access token validation failure. Invalid signature.")
        if claims.get("exp", 0) < time.time():
            raise GraphError(401, "InvalidAuthenticationToken", "Lifetime validation failed, the token is expired.")
        if claims.get("aud") not in GRAPH_RESOURCES or claims.get("tid") != self.server.directory.tenant_id:
            raise GraphError(401, "InvalidAuthenticationToken", "Access token validation failure. Invalid audience.")

    def graph(self, method, path, query):
        self.check_token()
        if method != "GET":
            raise GraphError(405, "Request_BadRequest", "Only reads are offered by this stand-in.")
        d = self.server.directory
        q = {k.lower(): v[0] for k, v in parse_qs(query, keep_blank_values=True).items()}
        segs = [unquote(s) for s in path.strip("/").split("/")]
        # a cast segment (members/graph.device, ownedDevices/microsoft.graph.device) keeps one type
        cast = None
        if segs and re.fullmatch(r"(microsoft\.)?graph\.\w+", segs[-1]):
            cast = segs.pop().split(".")[-1]
        count_only = bool(segs) and segs[-1] == "$count"
        if count_only:
            segs.pop()
        root, rest = segs[0], segs[1:]
        kinds = {"groups": "group", "devices": "device", "users": "user"}
        if root.startswith("devices(") and not rest:
            root, rest = "devices", [root[len("devices"):]]
        if root in kinds and not rest:
            return self.collection(d.of_type(kinds[root]), q, path, count_only, cast)
        if root in kinds and len(rest) == 1:
            return self.entity(d.get(kinds[root], rest[0]), q)
        if root in kinds and len(rest) == 2:
            owner = d.get(kinds[root], rest[0])
            nav = {"members": "members", "registeredusers": "registeredUsers", "registeredowners": "registeredOwners"}.get(rest[1].lower())
            if nav and nav in owner:
                return self.collection(d.refs(owner[nav]), q, path, count_only, cast)
            if rest[1].lower() == "owneddevices" and root == "users":
                return self.collection([o for o in d.of_type("device") if owner["id"] in o.get("registeredOwners", [])], q, path, count_only, cast)
        if root == "directory" and rest[:1] == ["administrativeUnits"]:
            if len(rest) == 1:
                return self.collection(d.of_type("administrativeUnit"), q, path, count_only, cast)
            unit = d.get("administrativeUnit", rest[1])
            if len(rest) == 2:
                return self.entity(unit, q)
            if len(rest) == 3 and rest[2] == "members":
                return self.collection(d.refs(unit["members"]), q, path, count_only, cast)
        if root == "directory" and rest[:1] == ["deviceLocalCredentials"]:
            if len(rest) == 1:
                return self.collection([self.laps_info(i, None) for i in d.laps], q, path, count_only, None, "deviceLocalCredentialInfo")
            for info in d.laps:
                if info["id"].lower() == rest[1].lower():
                    return self.send_body(200, dict(self.laps_info(info, q), **{"@odata.context": "https://%s/v1.0/$metadata#directory/deviceLocalCredentials/$entity" % self.host()}))
            raise GraphError(404, "Request_ResourceNotFound", "Resource '%s' does not exist or one of its queried reference-property objects are not present." % rest[1])
        if segs[:3] == ["informationProtection", "bitlocker", "recoveryKeys"]:
            if len(segs) == 3:
                # the list never carries the key itself; it is read one key at a time with $select=key
                return self.collection([{k: v for k, v in key.items() if k != "key"} for key in d.keys], q, path, count_only, None, "bitlockerRecoveryKey")
            for key in d.keys:
                if key["id"].lower() == segs[3].lower():
                    select = [s.lower() for s in split_top(q.get("$select", ""))]
                    shown = {k: v for k, v in key.items() if k != "key" and (not select or k.lower() in select or k == "id")}
                    if "key" in select:
                        shown["key"] = key["key"]
                    shown["@odata.context"] = "https://%s/v1.0/$metadata#informationProtection/bitlocker/recoveryKeys(%s)/$entity" % (self.host(), ",".join(select) or "*")
                    return self.send_body(200, shown)
            raise GraphError(404, "NotFound", "Recovery key '%s' was not found." % segs[3])
        raise GraphError(400, "BadRequest", "Resource not found for the segment '%s'." % "/".join(segs))

    def laps_info(self, info, q):
        """Entra LAPS: the passwords come back only when credentials are asked for by $select (or $expand)."""
        q = q or {}
        select = [s.strip() for s in split_top(q.get("$select", ""))]
        expand = [s.strip() for s in split_top(q.get("$expand", ""))]
        out = {k: v for k, v in info.items() if k != "credentials" and (not select or k in select or k == "id")}
        wanted = [s for s in select + expand if s.split("(")[0].lower() == "credentials"]
        if wanted:
            inner = re.search(r"\$select=([^;)]*)", wanted[-1])
            fields = inner.group(1).split(",") if inner else ["accountName", "accountSid", "backupDateTime", "passwordBase64"]
            out["credentials"] = [{f: c.get(f) for f in fields} for c in info.get("credentials", [])]
        return out

    def entity(self, obj, q):
        expand = split_top(q.get("$expand", ""))
        out = project(obj, split_top(q.get("$select", "")), expand, self.server.directory)
        out["@odata.context"] = "https://%s/v1.0/$metadata#%ss/$entity" % (self.host(), obj["_type"])
        self.send_body(200, out)

    def collection(self, items, q, path, count_only, cast, type_name=None):
        advanced = self.headers.get("ConsistencyLevel", "").lower() == "eventual"
        if cast:
            items = [o for o in items if o.get("_type", "").lower() == cast.lower()]
        if "$filter" in q and q["$filter"]:
            test = FilterParser(q["$filter"]).fn
            items = [o for o in items if test(o)]
        if q.get("$search"):
            if not advanced:
                raise GraphError(400, "Request_UnsupportedQuery", "Request with $search query parameter only works through MSGraph with a special request header: 'ConsistencyLevel: eventual'")
            items = [o for o in items if search_matches(o, q["$search"])]
        if count_only:
            if not advanced:
                raise GraphError(400, "Request_BadRequest", "Count is not currently supported.")
            return self.send_body(200, str(len(items)), "text/plain; charset=utf-8")
        for clause in reversed(split_top(q.get("$orderby", ""))):
            name, _, direction = clause.partition(" ")
            items = sorted(items, key=lambda o: (prop(o, name) is None, norm(prop(o, name)) or ""), reverse=direction.strip().lower() == "desc")
        total = len(items)
        try:
            top = int(q.get("$top", 100))
            skip = int(q.get("$skiptoken", 0))
        except ValueError:
            raise GraphError(400, "BadRequest", "Invalid value for $top or $skiptoken.")
        if top < 1 or top > 999:
            raise GraphError(400, "Request_BadRequest", "Invalid page size specified: '%d'. Must be between 1 and 999 inclusive." % top)
        size = min(top, self.server.directory.page_size)
        page = items[skip:skip + size]
        expand = split_top(q.get("$expand", ""))
        value = [project(o, split_top(q.get("$select", "")), expand, self.server.directory) if "_type" in o
                 else {k: v for k, v in o.items() if not q.get("$select") or k.lower() in [s.lower() for s in split_top(q["$select"])] or k == "id"}
                 for o in page]
        out = {"@odata.context": "https://%s/v1.0/$metadata#%s" % (self.host(), type_name or path.strip("/"))}
        if q.get("$count", "").lower() == "true":
            if not advanced:
                raise GraphError(400, "Request_BadRequest", "$count is not currently supported without the ConsistencyLevel: eventual header.")
            out["@odata.count"] = total
        if skip + size < total:
            rest = "&".join("%s=%s" % (quote(k, safe="$"), quote(v, safe="")) for k, v in
                            ((k, v[0]) for k, v in parse_qs(urlsplit(self.path).query, keep_blank_values=True).items()) if k.lower() != "$skiptoken")
            out["@odata.nextLink"] = "https://%s/v1.0/%s?%s%s$skiptoken=%d" % (self.host(), path.strip("/"), rest, "&" if rest else "", skip + size)
        out["value"] = value
        self.send_body(200, out)


def main():
    here = os.path.dirname(os.path.abspath(__file__))
    ap = argparse.ArgumentParser(description="Microsoft Graph / Entra ID stand-in")
    ap.add_argument("--data", default=os.path.join(here, "data.json"))
    ap.add_argument("--bind", default="127.0.0.1")
    ap.add_argument("--port", type=int, default=443)
    ap.add_argument("--proxy-port", type=int, default=0, help="also a plain HTTP web proxy port (CONNECT) leading here")
    ap.add_argument("--cert", default=os.path.join(here, "run", "server.crt"))
    ap.add_argument("--key", default=os.path.join(here, "run", "server.key"))
    args = ap.parse_args()
    directory = Directory(args.data)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(args.cert, args.key)
    servers = []
    https = ThreadingHTTPServer((args.bind, args.port), Handler)
    https.socket = context.wrap_socket(https.socket, server_side=True, do_handshake_on_connect=False)
    servers.append(https)
    if args.proxy_port:
        servers.append(ThreadingHTTPServer((args.bind, args.proxy_port), Handler))
    for srv in servers:
        srv.daemon_threads = True
        srv.directory, srv.tls_context, srv.token_key = directory, context, secrets.token_bytes(32)
    for srv in servers[1:]:
        srv.token_key = https.token_key
        threading.Thread(target=srv.serve_forever, daemon=True).start()
    log("Graph/Entra stand-in for tenant %s on https://%s:%d%s" % (directory.tenant_id, args.bind, args.port,
        (", web proxy on http://%s:%d" % (args.bind, args.proxy_port)) if args.proxy_port else ""))
    https.serve_forever()


if __name__ == "__main__":
    main()
