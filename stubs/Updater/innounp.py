#!/usr/bin/env python3
"""Stand-in for innounp, the Inno Setup unpacker (a Windows tool): `innounp -x -y PACKAGE` unpacks
the package, here a zip file, into the folder {app} in the working folder, which the updater then
reads. A package that is not a zip fails, as a damaged setup would."""
import os, sys, zipfile

package = [a for a in sys.argv[1:] if not a.startswith('-')][-1]
try:
    with zipfile.ZipFile(package) as z:
        for info in z.infolist():
            mode = info.external_attr >> 16  # keep the run bit of a host script
            path = z.extract(info, '{app}')
            if mode:
                os.chmod(path, mode)
        print('Extracting: %d files' % len(z.namelist()))
except (zipfile.BadZipFile, OSError) as e:
    print('Error: %s' % e)
    sys.exit(1)
