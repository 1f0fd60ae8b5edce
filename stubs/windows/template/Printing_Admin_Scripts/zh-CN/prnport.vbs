' Marker for Windows' prnport.vbs: cscript.exe (stubs/windows/bin/printhost.py) does its work.
