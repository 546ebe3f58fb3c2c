#!/bin/sh
# Stand-in for the older importers that are not in this repository: eat-morph-legacy.exe,
# eat-v22-original.exe and eat-v19-original.exe. A client folder holds a copy of it under each of
# those names. It appends its own file name and working folder to importer.log in its working
# folder, and exits with $IMPORTER_EXIT, 0 when that is unset.
echo "$(basename "$0") $(pwd)" >> importer.log
exit "${IMPORTER_EXIT:-0}"
