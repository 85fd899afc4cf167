@echo off
rem Uploads a ZIP by FTP with WinSCP's command-line client (winscp.com, on the PATH).
rem %1: ftp://user:password@host/path/   %2: the local ZIP.
rem WinSCP's log goes to rs_log.log in this folder, where the program reads it.
winscp.com /ini=nul /log="%~dp0rs_log.log" /command "open %1" "put ""%~2""" "exit"
