#!/bin/sh
# Stand-in for System Scope's installService.bat, which installs System Scope's
# Windows service and is not part of this project. It only prints what it was given.
echo "installService.bat arguments: $*"
echo "System Scope service installed"
