# Helper of the stand-ins (not a Windows program): reads and writes values in Mono's file registry, where the
# program's Microsoft.Win32.Registry looks: HKLM under $MONO_REGISTRY_PATH (default /etc/mono/registry)/LocalMachine,
# one folder per key (names lower-cased), its values in values.xml.
import os, xml.etree.ElementTree as ET
def path(key):
    root = os.environ.get("MONO_REGISTRY_PATH", "/etc/mono/registry")
    return os.path.join(root, "LocalMachine", *key.lower().split("\\"))
def get(key, name):
    f = os.path.join(path(key), "values.xml")
    if not os.path.exists(f): return None
    for v in ET.parse(f).getroot():
        if v.get("name") == name: return v.text or ""
def put(key, name, text, kind="string"):
    d = path(key); f = os.path.join(d, "values.xml"); os.makedirs(d, exist_ok=True)
    root = ET.parse(f).getroot() if os.path.exists(f) else ET.Element("values")
    for v in [v for v in root if v.get("name") == name]: root.remove(v)
    if text is not None: ET.SubElement(root, "value", name=name, type=kind).text = text
    ET.ElementTree(root).write(f, encoding="unicode")
