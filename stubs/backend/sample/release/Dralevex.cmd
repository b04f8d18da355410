@echo off
rem Stand-in for the Dralevex game: it prints the launch ticket and API address it was started with.
echo Dralevex stand-in game
echo ticket: %DRALEVEX_LAUNCH_TICKET%
echo api: %DRALEVEX_API%
pause
