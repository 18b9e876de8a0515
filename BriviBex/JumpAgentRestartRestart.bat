@echo off
rem Restarts the JumpAgent Restart service; the JumpAgent Monitor runs it.
net stop "JumpAgentRestart"
net start "JumpAgentRestart"
