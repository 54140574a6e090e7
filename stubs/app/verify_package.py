# Stand-in for the package's check: reports each of the package's own files beside it,
# present ones on stdout and missing ones on stderr, and exits 1 when any is missing.
import os
import sys

root = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
missing = False
for name in ("runtime/python.exe", "runtime/pythonw.exe", "app/main.py"):
    if os.path.isfile(os.path.join(root, name)):
        print("present: " + name)
    else:
        print("missing: " + name, file=sys.stderr)
        missing = True
sys.exit(1 if missing else 0)
