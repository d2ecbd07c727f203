# Stand-in for the bundle's ROM converter: it checks both ROM files given in RR_IMPORT_ARCADE and
# RR_IMPORT_N64, reports its steps, and writes what it read under RR_CONVERT_STOCK.
import hashlib, os, sys

stock = os.environ["RR_CONVERT_STOCK"]
for name in ("RR_IMPORT_ARCADE", "RR_IMPORT_N64"):
    path = os.environ.get(name, "")
    if not os.path.isfile(path):
        print("Missing ROM input: " + path, file=sys.stderr)
        sys.exit(1)
    print("Importing " + os.path.basename(path))
    with open(path, "rb") as rom:
        digest = hashlib.sha256(rom.read()).hexdigest()
    os.makedirs(os.path.join(stock, "Imported"), exist_ok=True)
    with open(os.path.join(stock, "Imported", name[10:].lower() + ".txt"), "w") as out:
        out.write(digest + "\n")
print("Packaging imported content")
