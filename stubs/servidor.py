#!/usr/bin/env python3
# Sustituto del servidor de la barra de estados, que aquí no se tiene: atiende en 127.0.0.1
# lo que la barra pide (registrar, estados, estado). Agentes y claves viven en memoria.
# Uso: python3 stubs/servidor.py PUERTO CODIGO
import json
import os
import secrets
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "estados.json"), encoding="utf-8") as f:
    ESTADOS = json.load(f)
CODIGO = sys.argv[2]
agentes = {}  # clave -> datos del agente


class Manejador(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_POST(self):
        try:
            datos = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)).decode("utf-8"))
        except ValueError:
            datos = None
        if not isinstance(datos, dict):
            return self.responder(400, {"error": "Pedido no válido."})
        if self.path == "/api/barra/registrar":
            if datos.get("codigo") != CODIGO:
                return self.responder(403, {"error": "Código de instalación no válido."})
            clave = secrets.token_hex(16)
            agentes[clave] = {"nombre": datos.get("nombre"), "area": datos.get("area"), "maquina": datos.get("maquina")}
            print(f"Registrado: {datos.get('nombre')} ({datos.get('area')}) en {datos.get('maquina')}", flush=True)
            return self.responder(200, {"clave": clave})
        if self.path not in ("/api/barra/estados", "/api/barra/estado"):
            return self.responder(404, {"error": "No existe."})
        agente = agentes.get(datos.get("clave"))
        if agente is None:
            return self.responder(401, {"error": "Esta barra no está registrada."})
        if self.path == "/api/barra/estados":
            return self.responder(200, {"estados": ESTADOS})
        estado = next((e for e in ESTADOS if e["key"] == datos.get("estado")), None)
        if estado is None:
            return self.responder(400, {"error": "Estado desconocido."})
        agente["estado"], agente["nota"] = estado["key"], datos.get("nota") or ""
        print(f"Estado: {agente['nombre']} -> {estado['label']} ({agente['nota']})", flush=True)
        return self.responder(200, {"ok": True})

    def responder(self, codigo, cuerpo):
        datos = json.dumps(cuerpo).encode("utf-8")
        self.send_response(codigo)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(datos)))
        self.end_headers()
        self.wfile.write(datos)

    def log_message(self, *args):
        pass  # solo se muestran registros y cambios de estado


servidor = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Manejador)
print(f"Servidor de prueba en http://127.0.0.1:{sys.argv[1]} (código {CODIGO})", flush=True)
servidor.serve_forever()
