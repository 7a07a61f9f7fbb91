#!/usr/bin/python3
# Stand-in for a SAML 2.0 identity provider (sign-in service), for tests and runs on this machine.
# It serves its metadata (EntityDescriptor with its signing certificate, SingleSignOnService and
# SingleLogoutService for the HTTP-Redirect and HTTP-POST bindings), answers an AuthnRequest by
# posting a signed Response (auto-submitting HTML form) for the user named in config.json to the
# service's assertion consumer URL, and answers a LogoutRequest with a signed LogoutResponse over
# the binding the request came by. Signatures: XML-DSig enveloped, exclusive c14n, RSA-SHA256
# (Debian's python3-lxml and python3-xmlsec); redirect-binding query signatures with RSA-SHA256.
import argparse
import base64
import datetime
import html
import json
import os
import ssl
import sys
import time
import uuid
import zlib
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, quote, urlsplit
from urllib.request import urlopen

import xmlsec
from lxml import etree
from cryptography.hazmat.primitives import hashes, serialization
from cryptography.hazmat.primitives.asymmetric import padding

NS = {"samlp": "urn:oasis:names:tc:SAML:2.0:protocol", "saml": "urn:oasis:names:tc:SAML:2.0:assertion",
      "md": "urn:oasis:names:tc:SAML:2.0:metadata", "ds": "http://www.w3.org/2000/09/xmldsig#"}
REDIRECT = "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect"
POST = "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST"
SUCCESS = "urn:oasis:names:tc:SAML:2.0:status:Success"
RSA_SHA256 = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256"
PASSWORD_TRANSPORT = "urn:oasis:names:tc:SAML:2.0:ac:classes:PasswordProtectedTransport"


def log(text):
    sys.stderr.write("%s %s\n" % (time.strftime("%Y-%m-%d %H:%M:%S"), text))
    sys.stderr.flush()


def instant(offset=0):
    t = datetime.datetime.now(datetime.timezone.utc) + datetime.timedelta(seconds=offset)
    return t.strftime("%Y-%m-%dT%H:%M:%SZ")


def q(tag):
    prefix, name = tag.split(":")
    return "{%s}%s" % (NS[prefix], name)


class IdP:
    def __init__(self, config_path, base_url, cert_path, key_path):
        with open(config_path, encoding="utf-8") as f:
            self.config = json.load(f)
        self.base = base_url.rstrip("/")
        self.entity_id = self.base + "/metadata"
        self.cert_path, self.key_path = cert_path, key_path
        with open(cert_path, "rb") as f:
            pem = f.read().decode()
        self.cert_b64 = "".join(l for l in pem.splitlines() if "-----" not in l)
        with open(key_path, "rb") as f:
            self.private_key = serialization.load_pem_private_key(f.read(), None)

    def metadata(self):
        root = etree.Element(q("md:EntityDescriptor"), nsmap={"md": NS["md"], "ds": NS["ds"]}, entityID=self.entity_id)
        sso = etree.SubElement(root, q("md:IDPSSODescriptor"), protocolSupportEnumeration=NS["samlp"], WantAuthnRequestsSigned="false")
        kd = etree.SubElement(sso, q("md:KeyDescriptor"), use="signing")
        etree.SubElement(etree.SubElement(etree.SubElement(kd, q("ds:KeyInfo")), q("ds:X509Data")), q("ds:X509Certificate")).text = self.cert_b64
        for binding in (REDIRECT, POST):
            etree.SubElement(sso, q("md:SingleLogoutService"), Binding=binding, Location=self.base + "/slo")
        for fmt in ("urn:oasis:names:tc:SAML:1.1:nameid-format:emailAddress", "urn:oasis:names:tc:SAML:1.1:nameid-format:unspecified"):
            etree.SubElement(sso, q("md:NameIDFormat")).text = fmt
        for binding in (REDIRECT, POST):
            etree.SubElement(sso, q("md:SingleSignOnService"), Binding=binding, Location=self.base + "/sso")
        return etree.tostring(root, xml_declaration=True, encoding="utf-8")

    def sign(self, element):
        """Enveloped signature placed after the element's Issuer: exclusive c14n, RSA-SHA256, SHA-256."""
        sig = xmlsec.template.create(element, xmlsec.Transform.EXCL_C14N, xmlsec.Transform.RSA_SHA256, ns="ds")
        issuer = element.find(q("saml:Issuer"))
        element.insert(element.index(issuer) + 1 if issuer is not None else 0, sig)
        ref = xmlsec.template.add_reference(sig, xmlsec.Transform.SHA256, uri="#" + element.get("ID"))
        xmlsec.template.add_transform(ref, xmlsec.Transform.ENVELOPED)
        xmlsec.template.add_transform(ref, xmlsec.Transform.EXCL_C14N)
        xmlsec.template.add_x509_data(xmlsec.template.ensure_key_info(sig))
        xmlsec.tree.add_ids(element, ["ID"])
        ctx = xmlsec.SignatureContext()
        key = xmlsec.Key.from_file(self.key_path, xmlsec.KeyFormat.PEM)
        key.load_cert_from_file(self.cert_path, xmlsec.KeyFormat.PEM)
        ctx.key = key
        ctx.sign(sig)

    def service_provider(self, issuer):
        for sp in self.config.get("serviceProviders", []):
            if sp.get("entityId") == issuer:
                return sp
        sps = self.config.get("serviceProviders", [])
        return sps[0] if len(sps) == 1 else {}

    def sp_endpoint(self, sp, kind, binding):
        """The service's ACS or SLO URL: from config, else from the service's own metadata."""
        if sp.get(kind):
            return sp[kind]
        if sp.get("metadataUrl"):
            ctx = ssl.create_default_context()
            ctx.check_hostname, ctx.verify_mode = False, ssl.CERT_NONE  # a local service's own certificate
            doc = etree.fromstring(urlopen(sp["metadataUrl"], context=ctx, timeout=10).read())
            tag = "md:AssertionConsumerService" if kind == "acs" else "md:SingleLogoutService"
            for el in doc.iter(q(tag)):
                if el.get("Binding") == binding:
                    return el.get("Location")
        raise ValueError("no %s endpoint known for service provider %r" % (kind, sp.get("entityId")))

    def user_for(self, request):
        users = self.config["users"]
        asked = request.findtext("saml:Subject/saml:NameID", namespaces=NS)
        if asked:
            for name, user in users.items():
                if asked.lower() in (user["nameId"].lower(), name.lower()):
                    return user
        return users[self.config.get("defaultUser") or next(iter(users))]

    def response(self, request, acs):
        now, req_id, issuer = instant(), request.get("ID"), request.findtext("saml:Issuer", namespaces=NS)
        user = self.user_for(request)
        resp = etree.Element(q("samlp:Response"), nsmap={"samlp": NS["samlp"], "saml": NS["saml"]},
                             ID="_" + uuid.uuid4().hex, Version="2.0", IssueInstant=now, Destination=acs, InResponseTo=req_id)
        etree.SubElement(resp, q("saml:Issuer")).text = self.entity_id
        etree.SubElement(etree.SubElement(resp, q("samlp:Status")), q("samlp:StatusCode"), Value=SUCCESS)
        a = etree.SubElement(resp, q("saml:Assertion"), ID="_" + uuid.uuid4().hex, Version="2.0", IssueInstant=now)
        etree.SubElement(a, q("saml:Issuer")).text = self.entity_id
        subject = etree.SubElement(a, q("saml:Subject"))
        etree.SubElement(subject, q("saml:NameID"), Format=user.get("nameIdFormat", "urn:oasis:names:tc:SAML:1.1:nameid-format:emailAddress")).text = user["nameId"]
        sc = etree.SubElement(subject, q("saml:SubjectConfirmation"), Method="urn:oasis:names:tc:SAML:2.0:cm:bearer")
        etree.SubElement(sc, q("saml:SubjectConfirmationData"), InResponseTo=req_id, NotOnOrAfter=instant(300), Recipient=acs)
        cond = etree.SubElement(a, q("saml:Conditions"), NotBefore=instant(-60), NotOnOrAfter=instant(3600))
        etree.SubElement(etree.SubElement(cond, q("saml:AudienceRestriction")), q("saml:Audience")).text = issuer
        authn = etree.SubElement(a, q("saml:AuthnStatement"), AuthnInstant=now, SessionIndex="_" + uuid.uuid4().hex)
        asked = request.findtext("samlp:RequestedAuthnContext/saml:AuthnContextClassRef", namespaces=NS)
        etree.SubElement(etree.SubElement(authn, q("saml:AuthnContext")), q("saml:AuthnContextClassRef")).text = asked or PASSWORD_TRANSPORT
        attrs = etree.SubElement(a, q("saml:AttributeStatement"))
        for name, value in user.get("attributes", {}).items():
            attr = etree.SubElement(attrs, q("saml:Attribute"), Name=name)
            etree.SubElement(attr, q("saml:AttributeValue")).text = value
        self.sign(a)
        self.sign(resp)
        return resp

    def logout_response(self, request, destination):
        resp = etree.Element(q("samlp:LogoutResponse"), nsmap={"samlp": NS["samlp"], "saml": NS["saml"]},
                             ID="_" + uuid.uuid4().hex, Version="2.0", IssueInstant=instant(),
                             Destination=destination, InResponseTo=request.get("ID"))
        etree.SubElement(resp, q("saml:Issuer")).text = self.entity_id
        etree.SubElement(etree.SubElement(resp, q("samlp:Status")), q("samlp:StatusCode"), Value=SUCCESS)
        return resp

    def redirect_query(self, xml, relay_state):
        """HTTP-Redirect binding: deflated, base64, signed over SAMLResponse, RelayState and SigAlg."""
        deflate = zlib.compressobj(9, zlib.DEFLATED, -15)
        data = deflate.compress(etree.tostring(xml)) + deflate.flush()
        query = "SAMLResponse=" + quote(base64.b64encode(data).decode(), safe="")
        if relay_state:
            query += "&RelayState=" + quote(relay_state, safe="")
        query += "&SigAlg=" + quote(RSA_SHA256, safe="")
        sig = self.private_key.sign(query.encode(), padding.PKCS1v15(), hashes.SHA256())
        return query + "&Signature=" + quote(base64.b64encode(sig).decode(), safe="")


def post_form(action, name, xml, relay_state):
    value = base64.b64encode(etree.tostring(xml, xml_declaration=True, encoding="utf-8")).decode()
    relay = '<input type="hidden" name="RelayState" value="%s"/>' % html.escape(relay_state) if relay_state else ""
    # the form posts itself on load; the button is there for a browser without script
    return ("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>SAML</title></head>"
            "<body onload=\"document.forms[0].submit()\"><form method=\"post\" action=\"%s\">"
            "<input type=\"hidden\" name=\"%s\" value=\"%s\"/>%s<noscript><p>Continue:</p></noscript>"
            "<input type=\"submit\" value=\"Continue\"/></form></body></html>") % (html.escape(action), name, value, relay)


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *args):
        log("%s %s" % (self.client_address[0], fmt % args))

    def send(self, status, body, content_type="text/html; charset=utf-8", headers=None):
        data = body if isinstance(body, bytes) else body.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        for k, v in (headers or {}).items():
            self.send_header(k, v)
        self.end_headers()
        self.wfile.write(data)

    def params(self):
        url = urlsplit(self.path)
        if self.command == "POST":
            length = int(self.headers.get("Content-Length") or 0)
            form = {k: v[0] for k, v in parse_qs(self.rfile.read(length).decode()).items()}
            query = {k: v[0] for k, v in parse_qs(url.query).items()}
            # a redirect-binding message that arrives by POST (a 307 redirect repeats the service's
            # own form post) still carries its message in the query
            if ("SAMLRequest" in query and "SAMLRequest" not in form) or \
                    ("SAMLResponse" in query and "SAMLResponse" not in form and "SAMLRequest" not in form):
                return url.path, query, REDIRECT
            return url.path, form, POST
        return url.path, {k: v[0] for k, v in parse_qs(url.query).items()}, REDIRECT

    def do_GET(self):
        self.handle_saml()

    def do_POST(self):
        self.handle_saml()

    def handle_saml(self):
        idp = self.server.idp
        path, params, binding = self.params()
        try:
            if path in ("/metadata", "/metadata.xml"):
                return self.send(200, idp.metadata(), "application/samlmetadata+xml")
            if path not in ("/sso", "/slo"):
                return self.send(404, "not found", "text/plain")
            raw = base64.b64decode(params.get("SAMLRequest", ""))
            if binding == REDIRECT:
                raw = zlib.decompress(raw, -15)
            request = etree.fromstring(raw, parser=etree.XMLParser(resolve_entities=False))
            relay = params.get("RelayState")
            issuer = request.findtext("saml:Issuer", namespaces=NS)
            sp = idp.service_provider(issuer)
            if path == "/sso" and request.tag == q("samlp:AuthnRequest"):
                acs = request.get("AssertionConsumerServiceURL") or idp.sp_endpoint(sp, "acs", POST)
                log("AuthnRequest %s from %s -> Response to %s" % (request.get("ID"), issuer, acs))
                return self.send(200, post_form(acs, "SAMLResponse", idp.response(request, acs), relay))
            if path == "/slo" and request.tag == q("samlp:LogoutRequest"):
                slo = idp.sp_endpoint(sp, "slo", binding)
                resp = idp.logout_response(request, slo)
                log("LogoutRequest %s from %s -> LogoutResponse to %s" % (request.get("ID"), issuer, slo))
                if binding == REDIRECT:
                    return self.send(302, "", headers={"Location": slo + ("&" if "?" in slo else "?") + idp.redirect_query(resp, relay)})
                idp.sign(resp)
                return self.send(200, post_form(slo, "SAMLResponse", resp, relay))
            return self.send(400, "unexpected SAML message %s at %s" % (request.tag, path), "text/plain")
        except Exception as e:
            log("error: %r" % e)
            self.send(400, "SAML request refused: %s" % e, "text/plain")


def main():
    here = os.path.dirname(os.path.abspath(__file__))
    ap = argparse.ArgumentParser(description="SAML identity provider stand-in")
    ap.add_argument("--config", default=os.path.join(here, "config.json"))
    ap.add_argument("--bind", default="127.0.0.1")
    ap.add_argument("--port", type=int, default=8090)
    ap.add_argument("--cert", default=os.path.join(here, "run", "idp.crt"))
    ap.add_argument("--key", default=os.path.join(here, "run", "idp.key"))
    args = ap.parse_args()
    srv = ThreadingHTTPServer((args.bind, args.port), Handler)
    srv.daemon_threads = True
    srv.idp = IdP(args.config, "http://%s:%d" % (args.bind, args.port), args.cert, args.key)
    log("SAML IdP stand-in %s on http://%s:%d (metadata /metadata, SSO /sso, SLO /slo)" % (srv.idp.entity_id, args.bind, args.port))
    srv.serve_forever()


if __name__ == "__main__":
    main()
