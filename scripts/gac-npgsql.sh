#!/usr/bin/env bash
# Installs the real Npgsql 4.1.3.1 and the assemblies it needs (restored for stubs/Npgsql) into Mono's GAC,
# where the Npgsql stand-in finds them at run time. Those that Mono's gacutil refuses (it cannot verify
# their strong name) are copied into each folder given, the folders of the programs that run.
set -eu
cd "$(dirname "$0")/.."
python3 - <<'PY' | while read -r dll; do
import json, os
assets = json.load(open("stubs/Npgsql/obj/project.assets.json"))
folder = next(iter(assets["packageFolders"]))
for name, lib in next(iter(assets["targets"].values())).items():
    for path in lib.get("runtime", {}):
        if path.endswith(".dll"):
            print(os.path.join(folder, assets["libraries"][name]["path"], path))
PY
  gacutil -i "$dll" </dev/null >/dev/null || for dir in "$@"; do cp "$dll" "$dir/"; done
done
