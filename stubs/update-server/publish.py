#!/usr/bin/env python3
"""Update-server stand-in: publishes a release the way the app's Updater reads it.

Usage: publish.py VERSION INSTALLER
Copies INSTALLER to SITE/downloads/financial-compass-windows-VERSION-setup.exe and writes
SITE/releases/stable.json: the signed envelope (format, algorithm, keyId, base64 payload, base64
PKCS#1 SHA-256 signature made with release-key.pem beside this file). SITE is the folder that
serve.sh serves: $CYLEREN_UPDATE_SITE, else site/ beside this file. The download address is on the
app's Product.UpdateOrigin, and the keyId is the one of the app's update-public-key.json."""
import base64, datetime, hashlib, json, os, re, shutil, subprocess, sys

here = os.path.dirname(os.path.abspath(__file__))
app = os.path.join(here, "..", "..", "003_CyleRen")


def main(version, installer):
    site = os.environ.get("CYLEREN_UPDATE_SITE", os.path.join(here, "site"))
    with open(os.path.join(app, "src", "Product.cs"), encoding="utf-8") as product:
        origin = re.search(r'UpdateOrigin="([^"]+)"', product.read()).group(1)
    with open(os.path.join(app, "update-public-key.json"), encoding="utf-8") as key:
        key_id = json.load(key)["keyId"]
    name = "financial-compass-windows-" + version + "-setup.exe"
    os.makedirs(os.path.join(site, "downloads"), exist_ok=True)
    os.makedirs(os.path.join(site, "releases"), exist_ok=True)
    target = os.path.join(site, "downloads", name)
    shutil.copyfile(installer, target)
    with open(target, "rb") as data:
        content = data.read()
    payload = json.dumps({
        "channel": "stable", "version": version,
        "publishedAt": datetime.datetime.now(datetime.timezone.utc).strftime("%Y-%m-%dT%H:%M:%SZ"),
        "platforms": {"windows": {
            "version": version, "fileName": name, "url": origin + "/downloads/" + name,
            "sha256": hashlib.sha256(content).hexdigest(), "size": len(content)}}
    }).encode("utf-8")
    signature = subprocess.run(["openssl", "dgst", "-sha256", "-sign", os.path.join(here, "release-key.pem")],
                               input=payload, capture_output=True, check=True).stdout
    envelope = {"format": "financial-compass-release", "algorithm": "RSA-SHA256", "keyId": key_id,
                "payload": base64.b64encode(payload).decode("ascii"),
                "signature": base64.b64encode(signature).decode("ascii")}
    with open(os.path.join(site, "releases", "stable.json"), "w", encoding="utf-8") as manifest:
        json.dump(envelope, manifest)
    print(os.path.join(site, "releases", "stable.json"))


if __name__ == "__main__":
    if len(sys.argv) != 3:
        sys.exit(__doc__)
    main(sys.argv[1], sys.argv[2])
