"""Stand-in (stubs/): what the HTTP stand-ins share — reading a request body as .NET sends it, answering JSON."""
import json


def read_body(h):
    """The request body, whether sent with Content-Length or chunked (.NET's PostAsJsonAsync)."""
    if "chunked" in (h.headers.get("Transfer-Encoding") or "").lower():
        data = b""
        while size := int(h.rfile.readline().split(b";")[0].strip() or b"0", 16):
            data += h.rfile.read(size)
            h.rfile.readline()
        while h.rfile.readline() not in (b"\r\n", b"\n", b""):
            pass
        return data
    return h.rfile.read(int(h.headers.get("Content-Length") or 0))


def reply_json(h, status, body):
    """Answers BODY as JSON with STATUS (a request handler's method: reply = reply_json)."""
    data = json.dumps(body, ensure_ascii=False).encode()
    h.send_response(status)
    h.send_header("Content-Type", "application/json; charset=utf-8")
    h.send_header("Content-Length", str(len(data)))
    h.end_headers()
    h.wfile.write(data)
