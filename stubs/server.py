# Replacement of the karaoke service, for runs and tests on a machine that can't reach it.
# An HTTP proxy on 127.0.0.1: python3 server.py PORT DATA.json, then http_proxy=http://127.0.0.1:PORT.
# DATA.json, read afresh at each request: {"uid": {"nickname": ..., "ugclist": [{"shareid", "title",
# "time", "video", "media"}]}}; a recording added to it is thereby published, and one whose media is null
# can't be downloaded.
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        with open(sys.argv[2], encoding="utf-8") as f:
            singers = json.load(f)
        songs = {song["shareid"]: song for singer in singers.values() for song in singer["ugclist"]}
        if url.path == "/fcgi-bin/kg_ugc_get_homepage":
            singer = singers.get(query.get("share_uid", ""))
            if singer is None:
                body = 'callback_0({"code": 1000, "message": "no such user"})'
            else:
                data = {"nickname": singer["nickname"], "sCityId": "",
                        "ugclist": [{k: song[k] for k in ("shareid", "time", "title")} for song in singer["ugclist"]]}
                body = "callback_0(%s)" % json.dumps({"code": 0, "data": data, "message": "ok"}, ensure_ascii=False)
        elif url.path == "/play" and query.get("s") in songs:
            song = songs[query["s"]]
            key, ext = ("playurl_video", "mp4") if song["video"] else ("playurl", "m4a")
            address = "http://%s/media/%s.%s?v=1&fromtag=0" % (url.netloc, song["shareid"], ext)
            block = json.dumps({"ctime": song["time"], "f_lat": "0", key: address}, separators=(",", ":"))
            body = '<html><h2 class="play_name">%s</h2><script>window.__DATA__ = %s;</script></html>' % (song["title"], block)
        elif url.path.startswith("/media/") and songs.get(shareid := url.path[7:].rsplit(".", 1)[0], {}).get("media") is not None:
            body = songs[shareid]["media"]
        else:
            return self.send_error(404)
        data = body.encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
