' Marker for Windows' prnmngr.vbs: cscript.exe (stubs/windows/bin/printhost.py) does its work.
