#!/usr/bin/env python3
"""Stand-in for handle.exe (a Windows tool that lists open file handles): no process holds a
handle here, so it lists none."""
print('No matching handles found.')
