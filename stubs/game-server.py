# Stand-in for the game server at game-host.example (not the real server): serves the files of
# stubs/www over HTTPS on port 443 of this machine, 200 with a file's content, 404 where it is missing.
# Started by stubs/game-server.sh, which gives it the certificate file as its argument.
import functools, http.server, os, ssl, sys

folder = os.path.join(os.path.dirname(os.path.abspath(__file__)), "www")
server = http.server.ThreadingHTTPServer(
    ("127.0.0.1", 443), functools.partial(http.server.SimpleHTTPRequestHandler, directory=folder))
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(sys.argv[1])
# The handshake waits for each connection's own thread, so a bare TCP probe holds up no one.
server.socket = context.wrap_socket(server.socket, server_side=True, do_handshake_on_connect=False)
server.serve_forever()
