# Stand-in for the package's Python app: appends the settings the launcher handed it to the
# file named by TGTRACK_LOG_PATH, one line per start, and exits. It contacts no backend.
import os

settings = sorted((name, value) for name, value in os.environ.items()
                  if name.startswith("TGTRACK_") or name == "PYTHONHOME")
with open(os.environ["TGTRACK_LOG_PATH"], "a", encoding="utf-8") as log:
    log.write(" ".join("%s=%s" % setting for setting in settings) + "\n")
