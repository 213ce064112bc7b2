# Run by the 3ds Max hooks before "import pelrarix_yoga_library" / "import vtss": puts this app folder on Python's path.
import os, sys
app = os.path.dirname(os.path.abspath(__file__))
if app not in sys.path: sys.path.insert(0, app)
