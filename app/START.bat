@echo off
rem Stand-in for the app that Setup installs: the app itself is not part of this source.
rem The real START.bat starts the app; this one only says so.
echo The app would start here.
