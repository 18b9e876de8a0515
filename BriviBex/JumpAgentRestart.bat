@echo off
rem Restarts the JumpAgent service; the JumpAgent Monitor and JumpAgent Restart run it.
net stop "JumpAgent"
net start "JumpAgent"
