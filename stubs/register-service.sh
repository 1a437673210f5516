#!/bin/bash
# STAND-IN for installing the EmailAgentNet Windows service, which these machines lack.
# It only writes HKLM\System\CurrentControlSet\Services\EmailAgentNet\ImagePath into Mono's
# registry, pointing at <folder>/EmailAgentNet.exe. That executable need not exist: the program
# uses only its path and creates <path>.config beside it.
# Usage: stubs/register-service.sh <folder>
set -e
strDir=$(mkdir -p "$1" && cd "$1" && pwd)
csharp -e 'var objKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"System\CurrentControlSet\Services\EmailAgentNet"); objKey.SetValue("ImagePath", @"'"$strDir"'/EmailAgentNet.exe"); objKey.Close();'
echo "EmailAgentNet registered with ImagePath $strDir/EmailAgentNet.exe"
